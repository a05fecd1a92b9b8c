/*
 * Builds the portal's server-rendered HTML pages as ASP.NET Core results: sign-in, second-factor
 * enrolment, the application list, and the page that opens an application through the remote
 * desktop gateway. Each public method builds a body fragment in a StringBuilder or raw string,
 * then wraps it with Iskelet, which adds the shared head, styles and icon, and returns it through
 * Html. Display text is HTML-encoded with Kacir, values embedded in scripts are serialized with
 * JsonSerializer, and aliases in link paths are URL-encoded. The gateway page embeds UstCubuk's
 * strip, and its script finds that strip's controls by element id, so the two must change
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Web;

namespace EvleBex.Servis;

/// <summary>
/// Portalin sayfaları.
/// </summary>
internal static class Sayfa
{
    /// <summary>
    /// Text colour, exposed to the stylesheet as --koyu. It is also the background of the top strip
    /// and of the tiles' letter badges.
    /// </summary>
    private const string Renk = "#0f172a";
    /// <summary>
    /// Accent colour, exposed as --vurgu for buttons, input focus outlines and tile hover borders.
    /// It is also emitted as the theme-color meta value.
    /// </summary>
    private const string Vurgu = "#0d9488";

    // Sekme üzerindeki küçük ikon. data: adresi olduğu için ayrı bir
    // istek gerekmiyor.
    private const string Simge =
        "data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 32 32'%3E%3Crect x='2' y='5' width='28' height='22' rx='4' fill='%230d9488'/%3E%3Cpath d='M2 11h28' stroke='%23ffffff' stroke-opacity='.45' stroke-width='1.5'/%3E%3Ccircle cx='16' cy='17' r='4.2' fill='%23ffffff'/%3E%3Cpath d='M14.1 19.4h3.8l1 3.6h-5.8z' fill='%23ffffff'/%3E%3C/svg%3E";

    /// <summary>Geçidin bağlanma formuna yazılan alanlar.</summary>
    public sealed record GecitAlanlari(string Sunucu, string Kullanici, string ParolaOzeti,
        string Program, string? EtkiAlan = null);

    /// <summary>
    /// Renders the sign-in form, which posts kullanici, parola and kod to /giris. The hint tells
    /// users without an enrolled second factor to leave the code field empty.
    /// </summary>
    public static IResult Giris(Ayarlar ayar, string? hata, string dil)
    {
        // Local helper: translate into the requested language, then HTML-encode. Translated
        // strings that contain quotes or angle brackets therefore cannot break the element text or
        // the placeholder attribute they are placed in.
        string C(string metin) => Kacir(Dil.Cevir(dil, metin));

        var b = new StringBuilder();
        b.Append("<div class=\"kutu\">");
        b.Append(Baslik(ayar));
        b.Append("<p class=\"alt\">").Append(C("Uygulamalarınıza girmek için oturum açın.")).Append("</p>");
        // Blank or whitespace-only errors are dropped, so the error box appears only when there is
        // text to show.
        if (!string.IsNullOrWhiteSpace(hata))
        {
            // The error text goes through the same translate-then-encode helper as the fixed
            // labels.
            b.Append("<p class=\"hata\">").Append(C(hata)).Append("</p>");
        }
        // Raw string with single braces: each {C(...)} is an interpolation and everything else,
        // including attribute quotes, is emitted verbatim. inputmode=numeric and
        // autocomplete=one-time-code let mobile browsers show a digit pad and offer one-time
        // codes.
        b.Append($"""
            <form method="post" action="/giris" autocomplete="off">
              <label for="k">{C("Kullanıcı adı")}</label>
              <input id="k" name="kullanici" autofocus autocapitalize="none" spellcheck="false">

              <label for="p">{C("Parola")}</label>
              <input id="p" name="parola" type="password">

              <label for="d">{C("Doğrulama kodu")}</label>
              <input id="d" name="kod" inputmode="numeric" autocomplete="one-time-code"
                     spellcheck="false" placeholder="{C("6 hane")}">
              <p class="ipucu">{C("Authenticator kaydınız yoksa boş bırakın.")}</p>

              <button type="submit">{C("Giriş")}</button>
            </form>
            """);
        b.Append("</div>");

        // The title is translated here but not encoded, because Iskelet encodes it. Encoding it
        // here as well would show entities such as &amp;amp; in the tab title.
        return Html(Iskelet(Dil.Cevir(dil, "Giriş"), b.ToString(), dil));
    }

    /// <summary>
    /// Renders second-factor enrolment: a QR image, the same secret in readable form for manual
    /// entry, the backup codes when there are any, and a form posting the first code to /kayit. The
    /// secondary form posts to /cikis, so the user can abandon enrolment and sign out.
    /// </summary>
    public static IResult Kayit(Ayarlar ayar, string kullanici, string qrVeriAdresi,
        string gizliOkunakli, IReadOnlyList<string> yedekKodlar, string? hata, string dil)
    {
        string C(string metin) => Kacir(Dil.Cevir(dil, metin));

        var b = new StringBuilder();
        b.Append("<div class=\"kutu\">");
        b.Append(Baslik(ayar));
        // The user name is user-supplied text, so it is only encoded and never translated. The
        // suffix goes through C.
        b.Append("<p class=\"alt\">").Append(Kacir(kullanici))
         .Append(C(" — ikinci adım kaydı gerekiyor."))
         .Append("</p>");
        if (!string.IsNullOrWhiteSpace(hata))
        {
            b.Append("<p class=\"hata\">").Append(C(hata)).Append("</p>");
        }

        b.Append("<p class=\"ipucu\">")
         .Append(C("1. Authenticator uygulamanızla aşağıdaki kodu okutun."))
         .Append("</p>");
        // qrVeriAdresi is placed inside a src attribute. Encoding it keeps a quote or angle
        // bracket in the value from ending the attribute or the tag.
        b.Append("<p style=\"text-align:center;margin:14px 0\">")
         .Append("<img alt=\"QR\" width=\"220\" height=\"220\" src=\"").Append(Kacir(qrVeriAdresi)).Append("\">")
         .Append("</p>");

        b.Append("<p class=\"ipucu\">").Append(C("Okutamıyorsanız elle girin:")).Append("</p>");
        // The readable secret sits in a .gizli code block whose CSS sets user-select: all, so one
        // click selects the whole key for copying.
        b.Append("<p class=\"gizli\"><code>").Append(Kacir(gizliOkunakli)).Append("</code></p>");

        // With an empty backup-code list the whole step 2 block is omitted, while the form below
        // still labels its field as step 3.
        if (yedekKodlar.Count > 0)
        {
            b.Append("<p class=\"ipucu\">")
             .Append(C("2. Yedek kodlarınızı saklayın — bir daha gösterilmeyecek:"))
             .Append("</p>");
            b.Append("<p class=\"gizli\"><code>");
            // The separator is a raw HTML entity and is not escaped, while each code is escaped on
            // its own. Passing the joined text through Kacir would print "&nbsp;" literally
            // between the codes.
            b.Append(string.Join("&nbsp;&nbsp;", yedekKodlar.Select(Kacir)));
            b.Append("</code></p>");
        }

        // The code field carries autofocus here because it is the only input on this page.
        b.Append($"""
            <form method="post" action="/kayit" autocomplete="off">
              <label for="d">{C("3. Uygulamadaki kodu yazın")}</label>
              <input id="d" name="kod" inputmode="numeric" autocomplete="one-time-code"
                     spellcheck="false" placeholder="{C("6 hane")}" autofocus>
              <button type="submit">{C("Kaydı tamamla")}</button>
            </form>
            <form class="ipucu cikis" method="post" action="/cikis">
              <button type="submit">{C("Vazgeç ve çık")}</button>
            </form>
            """);
        b.Append("</div>");

        return Html(Iskelet(Dil.Cevir(dil, "İkinci adım kaydı"), b.ToString(), dil));
    }

    /// <summary>
    /// Renders the signed-in application list: an optional wrong-address banner, a header row, and
    /// then either an empty-state message or one tile per application. Two settings decide how a
    /// tile opens. With WebTarayici off, the note describes a downloaded connection file. With it
    /// on, the application opens in the browser. With WebYeniSekme also on, each tile is marked for
    /// a new tab and a small script handles the clicks.
    /// </summary>
    public static IResult Liste(Ayarlar ayar, string kullanici,
        IReadOnlyList<Uygulama> uygulamalar, string dil, string? adresUyarisi = null)
    {
        string C(string metin) => Kacir(Dil.Cevir(dil, metin));

        var b = new StringBuilder();

        // adresUyarisi is the address the user should have used. It is encoded twice, once for the
        // href and once for the visible link text.
        if (!string.IsNullOrWhiteSpace(adresUyarisi))
        {
            b.Append("<div class=\"uyari\">")
             .Append(C("Bu adresle uygulamalar açılmaz. Doğru adres: "))
             .Append("<a href=\"").Append(Kacir(adresUyarisi)).Append("\">").Append(Kacir(adresUyarisi)).Append("</a>")
             .Append("</div>");
        }

        // The header row is a flex container with space-between, keeping publisher and user name
        // on the left and the sign-out button on the right.
        b.Append("<div class=\"ust\">");
        // kucuk: true makes Baslik render a strong element and the small logo class, so the
        // heading fits on one line with the user name.
        b.Append("<div>").Append(Baslik(ayar, kucuk: true));
        b.Append("<span class=\"kim\">").Append(Kacir(kullanici)).Append("</span></div>");
        // Çıkış bir POST formu. GET çıkışı, bir resmin veya kısayolun adresi
        // çekmesiyle oturumu sessizce kapatabiliyordu.
        b.Append("<form class=\"cikis\" method=\"post\" action=\"/cikis\">")
         .Append("<button type=\"submit\">").Append(C("Çıkış")).Append("</button></form>");
        b.Append("</div>");

        // With zero applications only the empty-state box is rendered: no tiles, no explanatory
        // note and no new-tab script.
        if (uygulamalar.Count == 0)
        {
            b.Append($"""
                <div class="bos">
                  <h2>{C("Henüz yayınlanmış uygulama yok")}</h2>
                  <p>{C("Yöneticiniz yönetim konsolundaki Web sekmesinden uygulama ekleyince burada görünecek.")}</p>
                </div>
                """);
        }
        else
        {
            // A CSS grid with auto-fill columns of at least 160px, so the number of tiles per row
            // follows the window width.
            b.Append("<div class=\"kutucuklar\">");
            // New-tab opening needs both settings. WebYeniSekme on its own has no effect while
            // browser mode is off.
            var yeniSekme = ayar.WebTarayici && ayar.WebYeniSekme;
            foreach (var uyg in uygulamalar)
            {
                // Takma becomes the path segment after /ac/ through WebUtility.UrlEncode, which
                // writes spaces as '+'. A hypothetical alias "Cari Hesap" therefore gives
                // href="/ac/Cari+Hesap".
                b.Append("<a class=\"kutucuk\" href=\"/ac/").Append(WebUtility.UrlEncode(uyg.Takma)).Append('"');
                // Seçenek açık değilse attribute hiç çıkmıyor: betik de yalnız
                // onu hedefliyor, o durumda bağlantı normal açılmaya devam ediyor.
                if (yeniSekme) b.Append(" data-yeni=\"1\"");
                b.Append('>');
                // The badge shows the first letter of the display name, computed by BasHarf, and
                // is encoded like any other text.
                b.Append("<div class=\"simge\">").Append(Kacir(BasHarf(uyg.GorunenAd))).Append("</div>");
                // The full display name appears under the badge. The .ad rule uses word-break so
                // long names wrap inside the tile instead of widening it.
                b.Append("<div class=\"ad\">").Append(Kacir(uyg.GorunenAd)).Append("</div>");
                b.Append("</a>");
            }
            b.Append("</div>");
            // Picks one of three notes. WebTarayici off means a downloaded connection file and a
            // second Windows password prompt. Browser mode with yeniSekme means a tab of its own
            // that closes when the program ends. Browser mode without it means the current tab.
            var not = !ayar.WebTarayici
                ? "Uygulamaya tıkladığınızda bir bağlantı dosyası iner; açtığınızda program kendi penceresinde başlar. Windows parolanız bir kez daha sorulur."
                : yeniSekme
                    ? "Uygulamaya tıkladığınızda kendi sekmesinde açılır; indirme ya da kurulum gerekmez. Programı kapattığınızda o sekme kendiliğinden kapanır ve bu sayfaya dönersiniz."
                    : "Uygulamaya tıkladığınızda bu sekmede açılır; indirme ya da kurulum gerekmez.";
            b.Append("<p class=\"not\">").Append(C(not)).Append("</p>");

            // Bağlantı yeni bir sekmede açılıyor. Tarayıcı bunu engellerse
            // bağlantı sıradan davranıyor.
            if (yeniSekme)
            {
                // The listener sits on document and uses closest(), so a click on the badge or
                // name inside a tile still resolves to the surrounding anchor. When window.open
                // does return a window, it is focused so the new tab comes to the front.
                b.Append("""
                    <script>
                    document.addEventListener('click', function (e) {
                      var a = e.target && e.target.closest ? e.target.closest('a[data-yeni]') : null;
                      if (!a) { return; }
                      var p = window.open(a.href, '_blank');
                      if (p) { e.preventDefault(); p.focus(); }
                    });
                    </script>
                    """);
            }
        }

        return Html(Iskelet(Dil.Cevir(dil, "Uygulamalar"), b.ToString(), dil));
    }

    /// <summary>
    /// Uygulamayı açan sayfa: bir uyarı, yalnız yönlendiren geçici bir sayfa
    /// ya da geçidin çerçevede açılıp bağlanma formunun doldurulduğu sayfa.
    /// </summary>
    public static IResult GecideGit(string adres, Uygulama uygulama, string? uyari = null,
        GecitAlanlari? alanlar = null,
        IReadOnlyList<Uygulama>? menu = null, bool yeniSekme = false, string? jeton = null,
        string dil = "tr", bool indirme = false)
    {
        string C(string metin) => Kacir(Dil.Cevir(dil, metin));

        // The branches are checked in order. A non-null uyari wins over everything else. A missing
        // alanlar then gives the redirect-only page. The embedded gateway page is built only when
        // uyari is null and alanlar is set.
        if (uyari != null)
        {
            // white-space: pre-line keeps line breaks in a multi-line warning. The first link
            // points straight at adres; the second returns to the list at "/".
            var uyariSayfa = $"""
                <div class="kutu">
                  <h1>{Kacir(uygulama.GorunenAd)}</h1>
                  <p class="alt" style="white-space: pre-line; color: #b45309;">{C(uyari)}</p>
                  <p class="alt"><a href="{Kacir(adres)}">{C("Yine de dene")}</a>
                     &nbsp;·&nbsp; <a href="/">{C("Uygulamalara dön")}</a></p>
                </div>
                """;
            // The raw display name is passed as the title, and Iskelet encodes it.
            return Html(Iskelet(uygulama.GorunenAd, uyariSayfa, dil));
        }

        // Redirect-only page. The script reads the viewport and appends its size only if the width
        // is 640–8192 and the height 480–8192. A 1366×768 window gives adres plus
        // "&width=1366&height=768", while a 390×844 phone adds nothing because 390 is under 640.
        // The '&' joiner assumes adres already has a query. location.replace keeps this interim
        // page out of history, so Back skips it.
        if (alanlar == null)
        {
            // Ekran ölçüleri makul aralıktaysa adrese ekleniyor.
            var gecitAdres = JsonSerializer.Serialize(adres);
            // $$ raw string: single braces in the JavaScript stay literal, and only the
            // doubled-brace parts are C# interpolations.
            var geciciSayfa = $$"""
                <div class="kutu">
                  <h1>{{Kacir(uygulama.GorunenAd)}}</h1>
                  <p class="alt">{{C("Açılıyor…")}}</p>
                  <p class="alt"><a href="{{Kacir(adres)}}">{{C("Kendiliğinden açılmazsa buraya tıklayın.")}}</a></p>
                </div>
                <script>
                (function () {
                  var u = {{gecitAdres}};
                  var g = Math.round(Math.max(document.documentElement.clientWidth || 0,
                                              window.innerWidth || 0));
                  var y = Math.round(Math.max(document.documentElement.clientHeight || 0,
                                              window.innerHeight || 0));

                  if (g >= 640 && g <= 8192 && y >= 480 && y <= 8192) {
                    u += "&width=" + g + "&height=" + y;
                  }

                  window.location.replace(u);
                })();
                </script>
                """;
            return Html(Iskelet(uygulama.GorunenAd, govde: geciciSayfa, dil));
        }

        // Adresin sorgu kısmı çerçeveye verilmiyor; alanlar geçidin
        // formuna yazılıp form gönderiliyor.
        var soruIsareti = adres.IndexOf('?');
        // Only the part before '?' becomes the iframe src, so
        // "/gecit/Default.aspx?server=a&user=b" gives "/gecit/Default.aspx". When there is no '?'
        // (IndexOf returns -1), or it is the first character, the whole address is used.
        var gecitSayfa = soruIsareti > 0 ? adres[..soruIsareti] : adres;

        // Packs the connection values into one JSON object that the script holds as d. The load
        // handler reads its property names: sunucu, kullanici, ozet, program and etkiAlan. A null
        // EtkiAlan becomes an empty string. Width and height are not included; the browser
        // measures them. boy takes the frame size when olcu accepts it (200–8192) and otherwise
        // the window size, so a 0×0 frame in a 1280×720 window writes 1280 and 720.
        var kapi = System.Text.Json.JsonSerializer.Serialize(
            new { sunucu = alanlar.Sunucu, kullanici = alanlar.Kullanici,
                ozet = alanlar.ParolaOzeti, program = alanlar.Program,
                etkiAlan = alanlar.EtkiAlan ?? "" });

        // A full-size overlay (#bekleme) covers a visible gateway iframe below the strip. On the
        // first load where the gateway form and connect button exist, the script fills server,
        // domain, user, passwordHash and program, plus width and height when both measure
        // non-zero. It then sets gonderildi, clicks connect, hides the overlay, and schedules
        // beacons to /gecit-durum at 6, 20 and 60 seconds. On later loads, a canvas with no
        // connect button marks the session connected, and the button returning after that calls
        // bitti.
        var govde = $$"""
            <div id="bekleme">
              <div class="kutu" style="margin: 0;">
                <h1>{{Kacir(uygulama.GorunenAd)}}</h1>
                <p class="alt">{{C("Açılıyor…")}}</p>
                <p class="alt"><a href="{{Kacir(adres)}}">{{C("Açılmazsa buraya tıklayın.")}}</a></p>
              </div>
            </div>
            {{UstCubuk(uygulama, menu, yeniSekme, dil)}}
            <iframe id="gecit" src="{{Kacir(gecitSayfa)}}" title="{{Kacir(uygulama.GorunenAd)}}"></iframe>
            <script>
            (function () {
              var d = {{kapi}};
              var cerceve = document.getElementById('gecit');
              var gonderildi = false;

              // Uzak ekran bir kez gorundu mu? Sekme ancak kurulmus bir
              // oturum bittiginde kapaniyor.
              var baglandi = false;
              var yeniSekme = {{(yeniSekme ? "true" : "false")}};
              var ad = {{JsonSerializer.Serialize(uygulama.GorunenAd)}};
              var jeton = {{JsonSerializer.Serialize(jeton ?? "")}};

              /*
               * Sekme kapaniyor.
               *
               * Iki is birden yapiliyor cunku ikisi de tek basina yetmiyor:
               *
               *   1. Gecide "bagi kes" deniyor. Yoksa gecidin RDP istemcisi
               *      bagli kalmaya devam ediyor ve oturum sunucuda ETKIN
               *      gorunuyor: bosta sayaci hic islemiyor, bekci toplamiyor.
               *
               *   2. Sunucuya bu acilisin jetonu gonderiliyor; portal, o
               *      sekme icin actigi Windows oturumunu kapatiyor. Yalniz
               *      (1) yapilsaydi oturum KOPUK olarak durmaya devam
               *      ederdi - bellek yine dolu.
               *
               * sendBeacon bu is icin var: sayfa kapanirken bile gonderimi
               * tamamliyor, fetch/XHR iptal ediliyor.
               */
              window.addEventListener('pagehide', function () {
                try {
                  var cw = cerceve.contentWindow;
                  if (cw && cw.myrtille && cw.myrtille.doDisconnect) {
                    cw.myrtille.doDisconnect();
                  }
                } catch (e) { }

                try {
                  if (jeton) { navigator.sendBeacon('/oturum-birak', jeton); }
                } catch (e) { }
              });

              /*
               * Oturum bitti: kullanici uygulamayi kapatti.
               *
               * Gecidin KENDI ekranini gostermiyoruz. Gecit, oturum
               * bitince cerceveyi varsayilan sayfasina goturuyor
               * (myrtille.js: "Disconnected" -> config.getHttpServerUrl())
               * ve kullanici, sunucu adi soran yabanci bir formda
               * kaliyordu: ne oldugunu anlamiyor, portala nasil donecegini
               * bilmiyordu.
               */
              function bitti() {
                var ortu = document.getElementById('bekleme');

                if (ortu) {
                  ortu.textContent = '';
                  var kutu = document.createElement('div');
                  kutu.className = 'kutu';
                  kutu.style.margin = '0';
                  var b = document.createElement('h1');
                  b.textContent = ad;
                  var p = document.createElement('p');
                  p.className = 'alt';
                  p.textContent = {{JsonSerializer.Serialize(Dil.Cevir(dil, "Kapatıldı."))}};
                  kutu.appendChild(b);
                  kutu.appendChild(p);
                  ortu.appendChild(kutu);
                  ortu.style.display = 'flex';
                }

                kapan();
              }

              function kapan() {
                if (yeniSekme) {
                  window.close();

                  // Tarayici kapatmayi reddedebilir (sekmeyi betik
                  // acmamissa). O zaman sayfa oldugu gibi kalirdi;
                  // kisa bir bekleyisten sonra listeye donuyoruz.
                  setTimeout(function () { window.location.replace('/'); }, 500);
                  return;
                }

                window.location.replace('/');
              }

              // Seritteki oteki uygulamalar: kendi sekmelerinde acilsin ki
              // acik olan uygulama kapanmasin.
              document.addEventListener('click', function (e) {
                var a = e.target && e.target.closest ? e.target.closest('a') : null;
                if (!a) { return; }

                if (a.id === 'kapat') {
                  e.preventDefault();
                  kapan();
                  return;
                }

                /*
                 * Dosya aktarimi penceresi.
                 *
                 * Gecidin kendi arac cubugunu acmiyoruz; kullanici onun
                 * arayuzunu hic gormesin diye popup dogrudan cagriliyor.
                 * Vekil sayesinde gecit bizim kokenimizde, yani cerceve
                 * icindeki islev erisilebilir.
                 */
                if (a.id === 'dosyalar') {
                  e.preventDefault();

                  try {
                    var cwd = cerceve.contentWindow;

                    if (cwd && cwd.openPopup) {
                      cwd.openPopup('fileStoragePopup', 'FileStorage.aspx');
                    }
                  } catch (hata) { }

                  return;
                }

                /*
                 * Ekran klavyesi.
                 *
                 * Dugmeye basinca CIZILI TUSLU klavye aciliyor ve basilan
                 * tus dogrudan uygulamaya gidiyor.
                 *
                 * Once gecidin metin penceresi aciliyordu (yaz, sonra
                 * Gonder'e bas). Istenen o degildi: kullanici tusa basip
                 * harfi ANINDA gormek istiyor.
                 *
                 * Ucuncu arguman false: arka plan KILITLENMESIN,
                 * kullanici uzak ekrani gormeye devam etsin.
                 */
                if (a.id === 'klavye') {
                  e.preventDefault();

                  try {
                    var cwk = cerceve.contentWindow;

                    if (cwk && cwk.openPopup) {
                      cwk.openPopup('onScreenKeyboardPopup', 'OnScreenKeyboard.aspx', false);
                    }
                  } catch (hata) { }

                  return;
                }

                if (!a.hasAttribute('data-yeni')) { return; }

                var p = window.open(a.href, '_blank');
                if (p) { e.preventDefault(); p.focus(); }
              });

              /*
               * Kullanicinin KENDI bilgisayarina inen dosyalar.
               *
               * Musterinin sorusu: "Mikro'da rapor cektim, Excel'i kendi
               * bilgisayarima kaydedebilir miyim?" Kaydet penceresinde
               * kullanicinin kendi diskini gostermek tarayici kipinde
               * MUMKUN DEGIL - surucu yonlendirmeyi RDP istemcisi yapar ve
               * o da sunucuda calisir. Yapilan sey su: kullanici uzak
               * oturumda her zamanki gibi kaydediyor (Masaustu, Belgelerim
               * ya da Indirilenler), sunucu yeni dosyayi goruyor, bu sayfa
               * onu indiriyor. Ekstra tik yok; kullanici acisindan bir web
               * uygulamasindan rapor indirmekten farksiz.
               */
              var indirme = {{(indirme ? "true" : "false")}};
              var indirmeAraligi = 3000;

              function duyur(ad) {
                var yer = document.getElementById('dosyadurum');
                if (!yer) { return; }

                yer.textContent = {{JsonSerializer.Serialize(Dil.Cevir(dil, "İndirildi:"))}} + ' ' + ad;

                // Birkac saniye sonra siliniyor: serit kalici bir bildirim
                // panosu degil, uzak ekrandan yer goturmesin.
                setTimeout(function () {
                  if (yer.textContent.indexOf(ad) >= 0) { yer.textContent = ''; }
                }, 8000);
              }

              function indir(kimlik, ad) {
                var adres = '/dosya-al?j=' + encodeURIComponent(jeton)
                          + '&k=' + encodeURIComponent(kimlik);

                /*
                 * Gizli cerceve.
                 *
                 * Yanit "attachment" oldugu icin sayfa DEGISMIYOR, dosya
                 * dogrudan indirilenlere dusuyor. Adresi location'a yazmak
                 * acik duran uygulamayi goturme riski tasiyordu; <a
                 * download> ise dosya adini istemciye yazdirir, oysa adi
                 * sunucu biliyor.
                 */
                var c = document.createElement('iframe');
                c.style.display = 'none';
                c.src = adres;
                document.body.appendChild(c);

                // Cerceve indirme bitene kadar durmali; sonra atiliyor ki
                // uzun acik kalan sekmelerde birikmesin.
                setTimeout(function () {
                  try { document.body.removeChild(c); } catch (e) { }
                }, 120000);

                duyur(ad);
              }

              function dosyaSor() {
                /*
                 * Sekme arka plandayken sorulmuyor: kullanici baska bir
                 * sekmedeyken indirme baslatmak, tarayicinin indirme
                 * bildirimini habersiz actirmak olurdu. Sekmeye donunce
                 * bekleyen dosya hemen iniyor.
                 */
                if (document.hidden) {
                  setTimeout(dosyaSor, indirmeAraligi);
                  return;
                }

                // Ad bilerek "bitti" degil: bu betikte oturumun
                // bittigini bildiren bir islev zaten var.
                var x = new XMLHttpRequest();
                var cevaplandi = false;

                x.onreadystatechange = function () {
                  if (x.readyState !== 4 || cevaplandi) { return; }
                  cevaplandi = true;

                  // Bir dosya ciktiysa hemen bir daha soruluyor: arka
                  // arkaya kaydedilen dosyalar sirada beklemesin.
                  var sonra = indirmeAraligi;

                  try {
                    if (x.status === 200) {
                      var c = JSON.parse(x.responseText || '{}');
                      if (c && c.kimlik) { indir(c.kimlik, c.ad); sonra = 500; }
                    }
                  } catch (e) { }

                  setTimeout(dosyaSor, sonra);
                };

                try {
                  x.open('GET', '/dosya-var?j=' + encodeURIComponent(jeton), true);
                  x.send();
                } catch (e) {
                  if (!cevaplandi) { cevaplandi = true; setTimeout(dosyaSor, indirmeAraligi); }
                }
              }

              if (indirme && jeton) { setTimeout(dosyaSor, indirmeAraligi); }

              /*
               * Uzak oturum, CERCEVENIN olculeriyle aciliyor - telefonda
               * da oyle.
               *
               * DENENDI VE GERI ALINDI (12.09.2026). Telefonda uygulama
               * pencereleri sigmiyor diye kucuk ekranda en az 1024
               * genislik istendi ve gecit onu ekrana sigdirdi (SCALE).
               * Uygulama dogru aciliyordu ama 1024'u 402 piksele
               * sigdirmak %39 olcek demek: yazilar okunamaz hale geldi.
               * Sahadaki hukum acikti - "olmamis, onceki daha iyiydi".
               *
               * Buradaki gercek gerilim su: uzak masaustu bir web sayfasi
               * degil, yeniden akitilamaz. Daha cok masaustu pikseli =
               * telefonda daha kucuk yazi. Ikisi ayni anda olmuyor.
               * Denenecek bir sey varsa kullaniciya SECIM vermek olur,
               * sunucunun tahmin yurutmesi degil.
               */
              function olcu(a) {
                var v = Math.round(a || 0);
                return v >= 200 && v <= 8192 ? v : 0;
              }

              /*
               * Once cerceveye, olmazsa pencereye bakiliyor.
               *
               * Eskiden ikisinin BUYUGU aliniyordu ve bu, cerceve
               * kucukken uzak oturumu cerceveden BUYUK aciyordu:
               * goruntunun yalnizca ust seridi gorunuyor, gerisi
               * kesiliyordu ("ekran yarim geliyor"). Pencere olcusu yine
               * duruyor cunku cerceve 0x0 iken gecit istegi 500 ile
               * reddediyor; ama artik yalnizca YEDEK.
               */
              function boy(cerceveOlcusu, pencereOlcusu) {
                return olcu(cerceveOlcusu) || olcu(pencereOlcusu);
              }

              /*
               * Tarayicinin gordugu durumu sunucuya bildirir.
               *
               * Neden: uygulama acilmadiginda sunucu tarafi "her sey
               * yolunda" diyordu — oturum aciliyor, istek dogru. Eksik
               * olan tek sey tarayicinin ne yaptigiydi ve ona ancak
               * kullanicinin basindayken bakilabiliyordu.
               */
              function bildir(gecikme) {
                setTimeout(function () {
                  // Jeton her bildirimde gidiyor: sunucu, baglanti kurulunca
                  // bu sekmenin actigi Windows oturumunu buradan ogreniyor.
                  var d = { gecikme: gecikme, jeton: jeton };

                  try {
                    var cw = cerceve.contentWindow;
                    // Parola ozeti zaten kisaltiliyordu; gecidin OTURUM
                    // KIMLIGI de kisaltiliyor. O kimlik canli bir oturumu
                    // acar ve gunluk destek icin disari gonderilen bir dosya.
                    d.adres = cw.location.href
                                .replace(/passwordHash=[^&]*/, 'passwordHash=(var)')
                                .replace(/\(S\([^)]*\)\)/, '(S(var))');
                    d.olcu = cerceve.clientWidth + 'x' + cerceve.clientHeight;
                    // "typeof null" da "object" dondugu icin tek basina
                    // typeof yaniltiyordu: gunlukte config "object"
                    // gorunuyor ama aslinda NULL olabiliyor. Ayrimi
                    // acikca yaziyoruz.
                    d.myrtille = cw.myrtille === null ? 'null' : typeof cw.myrtille;
                    d.config = cw.config === null ? 'null' : typeof cw.config;

                    // Cercevede hangi sayfa duruyor? Baglanma formu hala
                    // oradaysa gecit oturumu bulamamis ve formu YENIDEN
                    // basmis demektir - "bagli" sanilan ama bos bir sayfa.
                    var cb = cw.document;
                    d.baslik = cb ? cb.title : '(belge yok)';
                    d.formVar = !!(cb && cb.getElementById('connect'));
                    d.tuvalVar = !!(cb && (cb.getElementById('canvas') || cb.getElementById('displayDiv')));
                    d.govdeUzunluk = cb && cb.body ? cb.body.innerHTML.length : -1;
                    d.hazir = cb ? cb.readyState : '(belge yok)';

                    // Asil soru: sayfa kendi baslatma cagrisini hangi
                    // degerlerle yapiyor?
                    //
                    // DIKKAT: gecidin sayfasinda cagri <body onload="...">
                    // ozniteliginde duruyor. Once body.innerHTML icinde
                    // arandi ve "cagri yok" cikti - oysa innerHTML govde
                    // etiketinin KENDI ozniteliklerini icermez; yanlis
                    // negatifti. Oznitelik dogrudan okunuyor.
                    //
                    // myrtille.js:307 su kapiyi tutuyor:
                    //   if (connectionState == null || (... != 'CONNECTING'
                    //       && ... != 'CONNECTED')) return;
                    // yani ilk argüman null ise istemci hic kurulmuyor.
                    try {
                      d.baslat = cb && cb.body
                        ? (cb.body.getAttribute('onload') || '(onload yok)')
                        : '(govde yok)';
                    } catch (e) {
                      d.baslat = '(okunamadi: ' + e.message + ')';
                    }

                    if (cw.config && cw.config.getConnectionState) {
                      d.durum = String(cw.config.getConnectionState());
                    }

                    if (cw.config && cw.config.getNetworkMode) {
                      var m = cw.config.getNetworkMode();
                      d.kip = m && m.text ? m.text : String(m);
                    }

                    // Hiz olculeri. "Yavas geliyor" dendiginde bakilacak
                    // yer burasi: gecidin kendi olctugu degerler.
                    // Yoksa tahmin yurutmek zorunda kaliniyor.
                    //
                    //   gecikmeMs    gidis-donus ortalamasi
                    //   bant         bant kullanimi (%) - gecit buna
                    //                gore kaliteyi kendisi kisiyor
                    //   kareSaniye   saniyedeki goruntu sayisi
                    //   goruntuKipi  BINARY en hizlisi (WebSocket ile);
                    //                ROUNDTRIP her kare icin ayri istek
                    if (cw.network) {
                      if (cw.network.getRoundtripDurationAvg) {
                        d.gecikmeMs = cw.network.getRoundtripDurationAvg();
                      }
                      if (cw.network.getBandwidthUsage) {
                        d.bant = cw.network.getBandwidthUsage();
                      }
                    }

                    if (cw.display && cw.display.getImgCountPerSec) {
                      d.kareSaniye = cw.display.getImgCountPerSec();
                    }

                    if (cw.config) {
                      if (cw.config.getImageMode) {
                        var g = cw.config.getImageMode();
                        d.goruntuKipi = g && g.text ? g.text : String(g);
                      }
                      if (cw.config.getImageQuality) { d.kalite = cw.config.getImageQuality(); }
                      if (cw.config.getImageQuantity) { d.adet = cw.config.getImageQuantity(); }
                    }

                    d.hata = cw.__evlebexHata || '';
                  } catch (e) {
                    d.okunamadi = e.message;
                  }

                  try {
                    navigator.sendBeacon('/gecit-durum', JSON.stringify(d));
                  } catch (e) { }
                }, gecikme);
              }

              cerceve.addEventListener('load', function () {
                // Hata yakalayici HER yuklemede yeniden takilmali. Once
                // yalniz form sayfasinda takiliyordu; POST'tan sonra
                // cerceve yeni bir belgeye gecince yakalayici gidiyordu ve
                // BAGLI sayfada patlayan bir betik hicbir yere yazilmiyordu
                // - gunlukte "hata" alani hep bos gorunuyordu.
                try {
                  cerceve.contentWindow.onerror = function (m, k, s) {
                    cerceve.contentWindow.__evlebexHata = m + ' @' + (k || '') + ':' + (s || '');
                    return false;
                  };
                } catch (e) { }

                var belge;
                try { belge = cerceve.contentDocument; } catch (e) { belge = null; }
                if (!belge) { return; }

                var form = belge.getElementById('mainForm');
                var dugme = belge.getElementById('connect');
                var tuval = belge.getElementById('canvas') || belge.getElementById('displayDiv');

                if (gonderildi) {
                  /*
                   * Uzak ekran bir kez gorunduyse oturum GERCEKTEN kuruldu.
                   *
                   * Olcut "connect dugmesi yok" — gunlukteki tanilama
                   * kayitlarinda olculen alan bu (formVar). Bagli sayfada
                   * tuval var, dugme yok; oturum bitince dugme geri
                   * geliyor. mainForm'a bakmak riskliydi: bagli sayfada
                   * durup durmadigi olculmemisti ve durursa serit hic
                   * calismaz, sekme hic kapanmazdi.
                   */
                  if (tuval && !dugme) { baglandi = true; }

                  /*
                   * Baglandiktan SONRA baglanma formunun yeniden gorunmesi,
                   * oturumun bittigi anlamina geliyor: gecit cerceveyi kendi
                   * varsayilan sayfasina goturdu.
                   *
                   * "baglandi" sarti onemli: baglanti HIC kurulamadiginda da
                   * form geri geliyor. O durumda sekmeyi kapatmak, kullaniciyi
                   * bos bir ekranla degil HICBIR ekranla birakirdi ve "tikliyorum,
                   * hicbir sey olmuyor" demek olurdu. Kurulamamis baglantida
                   * gecidin kendi ekrani duruyor; tanilama da oradan gidiyor.
                   */
                  if (baglandi && dugme) { bitti(); }
                  return;
                }

                if (!form || !dugme) { return; }   // zaten baglanmis sayfa

                function yaz(ad, deger) {
                  var alan = belge.getElementById(ad);
                  if (alan) { alan.value = deger; }
                }

                yaz('server', d.sunucu);
                yaz('domain', d.etkiAlan);
                yaz('user', d.kullanici);
                yaz('passwordHash', d.ozet);
                yaz('program', d.program);

                // Olculer: gecit uzak oturumu bu boyutlarla aciyor. Dugmeye
                // basildiginda gecidin kendi betigi de olcuyor; cerceve
                // gorunur oldugu icin dogru degeri buluyor. Yine de
                // yaziyoruz: cerceve olcusu bir sebeple 0 kalirsa pencere
                // olcusu devreye girsin.
                var g = boy(cerceve.clientWidth, window.innerWidth);
                var y = boy(cerceve.clientHeight, window.innerHeight);
                if (g && y) { yaz('width', g); yaz('height', y); }

                gonderildi = true;

                // Dugmeye basmak, insanin yaptiginin aynisi: initDisplay()
                // calisiyor ve form "connect=Connect!" ile gonderiliyor.
                dugme.click();

                // Ortuyu kaldir: artik gecidin kendi ekrani gorunsun.
                var bekleme = document.getElementById('bekleme');
                if (bekleme) { bekleme.style.display = 'none'; }

                // Birkac saniye sonra tarayicinin gordugu durumu sunucuya
                // bildir. Uygulama acilmadiginda sunucu tarafi "her sey
                // yolunda" diyor; eksik olan tek sey buydu.
                bildir(6000);
                bildir(20000);

                // Ucuncu ornek, oturum artik gercekten calisirken alinir:
                // ilk saniyelerdeki degerler kurulum gurultusudur, hizi
                // temsil etmez.
                bildir(60000);
              });
            })();
            </script>
            """;
        // The script also has two background duties. On pagehide it calls the gateway's disconnect
        // inside the frame and, if a jeton was given, beacons it to /oturum-birak. When indirme is
        // true and a jeton exists, it polls /dosya-var every 3000 ms while the tab is visible.
        // Each reported file is fetched through a hidden iframe on /dosya-al, and polling resumes
        // after 500 ms. The status and download URLs all carry this jeton.
        return Html(Iskelet(uygulama.GorunenAd, govde, dil));
    }

    /// <summary>
    /// Uygulamanın üstündeki ince şerit: hangi uygulamada olunduğu, ekran
    /// klavyesi, müşterinin yetkili olduğu öteki uygulamalar, dosyalar ve
    /// listeye dönüş.
    /// </summary>
    private static string UstCubuk(Uygulama simdiki, IReadOnlyList<Uygulama>? menu,
        bool yeniSekme, string dil = "tr")
    {
        // The strip's element ids are shared with GecideGit's click handler. klavye opens the
        // gateway's on-screen keyboard popup, dosyalar opens its file storage popup, kapat closes
        // the tab or returns to the list, and dosyadurum shows the last downloaded file name.
        // Renaming any of them leaves the control falling back to its plain href of "#" or "/".
        var b = new StringBuilder();
        b.Append("<div id=\"ustcubuk\">");
        // The current application is a span, not an anchor, so the page's closest('a') click
        // handler ignores it.
        b.Append("<span class=\"simdiki\">").Append(Kacir(simdiki.GorunenAd)).Append("</span>");
        // href="#" is only a fallback. The page script catches clicks on this id and calls
        // preventDefault.
        b.Append("<a id=\"klavye\" href=\"#\" title=\"")
         .Append(Kacir(Dil.Cevir(dil, "Ekran klavyesini açar; bastığınız tuş doğrudan uygulamaya gider")))
         .Append("\">").Append(Kacir(Dil.Cevir(dil, "Klavye"))).Append("</a>");

        // A null menu is treated as empty through the collection expression. The strip then holds
        // only the current name, the keyboard, files and return links, and the status span.
        foreach (var baska in menu ?? [])
        {
            // Açık olan uygulama şeritte ayrıca listelenmiyor.
            if (baska.Takma.Equals(simdiki.Takma, StringComparison.OrdinalIgnoreCase))
            {
                // Aliases are compared case-insensitively, so an entry whose Takma differs from
                // the current one only in letter case is also skipped.
                continue;
            }

            // Same /ac/ link form as the list tiles. With data-yeni, the page script opens it in a
            // new tab. Without it, the link navigates this tab, which unloads the running
            // application and fires the pagehide disconnect.
            b.Append("<a href=\"/ac/").Append(WebUtility.UrlEncode(baska.Takma)).Append('"');
            if (yeniSekme)
            {
                b.Append(" data-yeni=\"1\"");
            }
            b.Append('>').Append(Kacir(baska.GorunenAd)).Append("</a>");
        }

        // Like the keyboard link, this only does something through the page script, which opens
        // the gateway's file storage popup inside the frame.
        b.Append("<a id=\"dosyalar\" href=\"#\" title=\"")
         .Append(Kacir(Dil.Cevir(dil, "Belgelerim klasörüne kaydettiğiniz dosyaları bilgisayarınıza indirin")))
         .Append("\">").Append(Kacir(Dil.Cevir(dil, "Dosyalar"))).Append("</a>");

        /*
         * Inen dosyanin adi burada duruyor. Dosya tarayicinin kendi
         * indirme cubugunda zaten gorunuyor; ama o cubugu gormeyen
         * kullanici "dosyayi kaydettim, ciktiysa nerede?" kalıyordu.
         * Bos yer tutmuyor; dosya inince yazi gorunup birkac saniye
         * sonra siliniyor.
         */
        b.Append("<span id=\"dosyadurum\"></span>");

        /*
         * Yeni sekmede açılan uygulamada bağlantı "Kapat": betik sekmeyi
         * kapatmayı deniyor, olmazsa listeye dönüyor. Aynı sekmede
         * "Uygulamalar" listeye dönüyor.
         *
         * data-yeni YOK — kapatma başka bir sekme açmamalı.
         */
        b.Append(yeniSekme
            ? "<a class=\"liste\" id=\"kapat\" href=\"/\">" + Kacir(Dil.Cevir(dil, "Kapat")) + "</a>"
            : "<a class=\"liste\" href=\"/\">" + Kacir(Dil.Cevir(dil, "Uygulamalar")) + "</a>");
        b.Append("</div>");

        return b.ToString();
    }

    /// <summary>
    /// Builds the publisher heading, with the logo from Marka.Logo in front of it when there is
    /// one. kucuk switches between an h1 for the centred boxes and an inline strong for the list
    /// header, and picks the matching logo CSS class.
    /// </summary>
    private static string Baslik(Ayarlar ayar, bool kucuk = false)
    {
        // The publisher name is encoded once and reused as both the heading text and the logo's
        // alt attribute.
        var ad = Kacir(ayar.Yayinci);
        var baslik = kucuk ? $"<strong>{ad}</strong>" : $"<h1>{ad}</h1>";

        var logo = Marka.Logo(ayar);
        // Without a logo only the heading is returned, and no empty img element is emitted.
        if (logo == null)
        {
            return baslik;
        }

        // Logonun yüksekliğini CSS sınırlıyor; oranı korunuyor.
        var sinif = kucuk ? "logo kucuk" : "logo";
        // The logo address is encoded for the src attribute. The image comes before the heading so
        // the .logo.kucuk + strong rule can align them vertically.
        return $"<img class=\"{sinif}\" alt=\"{ad}\" src=\"{Kacir(logo)}\">{baslik}";
    }

    /// <summary>
    /// Wraps a body fragment in the full HTML document. govde is inserted as-is, so callers must
    /// encode its text first; only baslik is encoded here. Any dil other than "en", including null
    /// or "de", yields lang="tr". The $$ raw string keeps the CSS braces literal, and only doubled
    /// braces interpolate.
    /// </summary>
    private static string Iskelet(string baslik, string govde, string dil = "tr") => $$"""
    <!doctype html>
    <html lang="{{(dil == "en" ? "en" : "tr")}}">
    <head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <title>{{Kacir(baslik)}}</title>
    <link rel="icon" href="{{Simge}}">
    <meta name="theme-color" content="{{Vurgu}}">
    <style>
      :root { --koyu: {{Renk}}; --vurgu: {{Vurgu}}; --serit: 38px; }
      * { box-sizing: border-box; }
      body { margin: 0; min-height: 100vh; background: #f1f5f9;
             font: 16px/1.5 -apple-system, "Segoe UI", Roboto, sans-serif;
             color: var(--koyu); display: flex; flex-direction: column;
             align-items: center; }
      .sar { width: 100%; max-width: 900px; padding: 32px 20px; }

      .kutu { max-width: 380px; margin: 8vh auto; background: #fff;
              border: 1px solid #e2e8f0; border-radius: 16px; padding: 32px;
              box-shadow: 0 10px 30px rgba(15,23,42,.08); }
      .kutu h1 { margin: 0 0 4px; font-size: 22px; }

      /* Musterinin logosu. Yuksekligi sinirli: cok buyuk bir dosya
         giris kutusunu asagi itip formu ekran disina birakirdi. */
      .logo { display: block; max-width: 100%; max-height: 72px;
              margin: 0 0 10px; object-fit: contain; }
      .logo.kucuk { max-height: 28px; margin: 0 10px 0 0; display: inline-block;
                    vertical-align: middle; }
      .logo.kucuk + strong { vertical-align: middle; }
      .alt { margin: 0 0 24px; color: #64748b; font-size: 15px; }
      .hata { background: #fef2f2; border: 1px solid #fecaca; color: #b91c1c;
              padding: 10px 14px; border-radius: 10px; font-size: 15px; }
      .ipucu { margin: 6px 0 0; color: #64748b; font-size: 13.5px; }

      /* Gizli anahtar ve yedek kodlar: bir kez gosterilip bir daha
         okunamiyor, o yuzden secilip kopyalanmasi kolay olmali. */
      .gizli { margin: 8px 0 16px; text-align: center; }
      .gizli code { display: inline-block; padding: 10px 12px; background: #f1f5f9;
                    border: 1px solid #e2e8f0; border-radius: 8px;
                    font-family: ui-monospace, Consolas, monospace; font-size: 14px;
                    letter-spacing: 1px; user-select: all; word-break: break-all; }

      label { display: block; margin: 14px 0 6px; font-size: 14px; font-weight: 600; }
      input { width: 100%; padding: 11px 13px; border: 1px solid #cbd5e1;
              border-radius: 10px; font-size: 16px; }
      input:focus { outline: 2px solid var(--vurgu); outline-offset: 1px;
                    border-color: var(--vurgu); }
      button { width: 100%; margin-top: 22px; padding: 12px; border: 0;
               border-radius: 10px; background: var(--vurgu); color: #fff;
               font-size: 16px; font-weight: 600; cursor: pointer; }
      button:hover { background: #0f766e; }

      .ust { width: 100%; max-width: 900px; margin: 0 auto; padding: 22px 20px;
             display: flex; align-items: center; justify-content: space-between; }
      .kim { margin-left: 12px; color: #64748b; font-size: 15px; }
      /* Cikis artik bir form (POST). Dugme, eskiden duran
         baglantiyla ayni gorunsun. */
      .cikis { display: inline; margin: 0; }
      .cikis button { background: none; border: 0; padding: 0; cursor: pointer;
                      font: inherit; color: #475569; text-decoration: none;
                      font-size: 15px; }
      .cikis button:hover { color: var(--vurgu); }

      .kutucuklar { display: grid; gap: 16px; padding: 0 20px;
                    grid-template-columns: repeat(auto-fill, minmax(160px, 1fr)); }
      .kutucuk { display: block; text-align: center; text-decoration: none;
                 color: inherit; background: #fff; border: 1px solid #e2e8f0;
                 border-radius: 16px; padding: 24px 16px; transition: .12s; }
      .kutucuk:hover { border-color: var(--vurgu); transform: translateY(-2px);
                       box-shadow: 0 8px 20px rgba(37,99,235,.12); }
      .simge { width: 56px; height: 56px; margin: 0 auto 12px; border-radius: 14px;
               background: var(--koyu); color: #fff; font-size: 24px; font-weight: 700;
               display: flex; align-items: center; justify-content: center; }
      .ad { font-weight: 600; word-break: break-word; }

      .bos { text-align: center; color: #64748b; padding: 10vh 20px; }
      .not { color: #64748b; font-size: 14px; padding: 24px 20px 0; text-align: center; }

      /* Yanlis adresten gelindiginde: uygulamalar acilmaz, sebebi
         burada yaziyor. Goze batmasi gerekiyor. */
      /* Gecidin kendi sayfasi: pencereyi kaplayan cerceve.
         GORUNUR duruyor — gizlemek olumcul bir hataydi: gizli bir
         cerceve 0x0 olcusunde oluyor, gecit uzak oturumu o olculerle
         acmaya calisip istegi 500 ile reddediyordu. Kullanici gecidin
         giris formunu gormesin diye ustune ortu (bekleme) konuyor. */
      /* YUKSEKLIK ACIKCA VERILIYOR — "inset" yetmiyor.
         iframe "replaced" bir oge: top ve bottom birlikte verilse de
         height:auto iken iki uc arasina ESNEMIYOR, kendi dogal
         yuksekligini (150px) aliyor. Bir kez boyle yazildi ve
         uygulama 150 piksellik bir seritte gorundu: uzak oturum dogru
         olcuyle aciliyor (olcu window.innerHeight'a dusuyor) ama
         pencerenin yalnizca ust seridi gorunuyordu. */
      #gecit { position: fixed; top: var(--serit); left: 0; width: 100%;
               height: calc(100% - var(--serit));
               border: 0; background: #fff; }

      #bekleme { position: fixed; top: var(--serit); left: 0; width: 100%;
                 height: calc(100% - var(--serit)); z-index: 10;
                 background: #f1f5f9;
                 display: flex; align-items: center; justify-content: center; }

      /* Uygulamanin ustundeki ince serit: hangi uygulamadayiz, oteki
         uygulamalar ve listeye donus. Uzak ekrandan 38 piksel goturuyor
         ama uygulamayi kapatmadan otekine gecmenin baska yolu yoktu:
         kullanici geri tusuna basip listeye donuyor, oradan yeniden
         aciyordu. */
      #ustcubuk { position: fixed; top: 0; left: 0; right: 0;
                  height: var(--serit);
                  z-index: 20; background: var(--koyu); color: #fff;
                  display: flex; align-items: center; gap: 4px;
                  padding: 0 10px; overflow-x: auto; white-space: nowrap;
                  font-size: 14px; }
      #ustcubuk .simdiki { font-weight: 600; margin-right: 10px;
                           flex: 0 0 auto; }
      #ustcubuk a { flex: 0 0 auto; color: #cbd5e1; text-decoration: none;
                    padding: 5px 10px; border-radius: 7px; }
      #ustcubuk a:hover { background: rgba(255,255,255,.14); color: #fff; }
      #ustcubuk .liste { margin-left: auto; color: #fff;
                         border: 1px solid rgba(255,255,255,.35); }

      /* Inen dosyanin adi. Bos oldugunda yer kaplamiyor; dosya
         indiginde birkac saniye gorunup siliniyor. Kullanici
         tarayicinin indirme cubugunu gormezse bile dosyanin
         geldigini buradan anliyor. */
      #dosyadurum { flex: 0 0 auto; color: #86efac; font-size: 13px;
                    margin-left: 10px; max-width: 40%;
                    overflow: hidden; text-overflow: ellipsis; }

      .uyari { background: #fef3c7; border: 1px solid #f59e0b; color: #92400e;
               border-radius: 10px; padding: 12px 16px; margin: 0 0 18px;
               font-size: 15px; text-align: center; }
      .uyari a { color: #92400e; font-weight: 600; }
    </style>
    </head>
    <body>
    <div class="sar">{{govde}}</div>
    </body>
    </html>
    """;

    /// <summary>
    /// Sends the page as a 200 response with an explicit UTF-8 content type, matching the meta
    /// charset written by Iskelet.
    /// </summary>
    private static IResult Html(string icerik) =>
        Results.Content(icerik, "text/html; charset=utf-8");

    /// <summary>
    /// Returns the first character of the trimmed name, upper-cased with the invariant culture, for
    /// the tile badge. "  muhasebe " gives "M", and an empty or all-space name gives "?". Invariant
    /// casing turns a leading "i" into "I" rather than the Turkish "İ".
    /// </summary>
    private static string BasHarf(string ad)
    {
        var temiz = ad.Trim();
        return temiz.Length == 0 ? "?" : temiz[..1].ToUpperInvariant();
    }

    /// <summary>
    /// HTML'e basılan her değeri özel karakterlerden arındırır; null boş
    /// metin sayılır.
    /// </summary>
    private static string Kacir(string? deger) => WebUtility.HtmlEncode(deger ?? "");
}
