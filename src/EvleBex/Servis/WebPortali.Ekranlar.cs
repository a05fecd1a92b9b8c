/*
 * Serves the portal's user-facing requests: password and second-step sign-in, the TOTP enrolment
 * screen, the app list, opening an app through the browser gateway or as a downloaded RDP file,
 * and per-tab file download and session release. Each handler first looks up the session from the
 * cookie named by Cerez through _oturumlar. A session still awaiting enrolment is sent to /kayit,
 * and a missing session gets the sign-in page or a redirect to the root. Sign-in runs Giris, then
 * Dogrula, can fetch a password hash from the gateway, opens a session and sets the cookie.
 * Enrolment data is cached per cookie value in _kayitlar under _kayitKilidi until KayitTamamla
 * removes it, and settings are reread through Guncel at most steps.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using QRCoder;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Web;

namespace EvleBex.Servis;

// WebPortali'nin ekranlari: giris, kayit, liste, uygulama acma ve dosya indirme.
internal sealed partial class WebPortali
{
    /// <summary>Kayit ekrani gosteriliyor; QR adresi uretiliyor.</summary>
    private IResult KayitEkrani(HttpContext b, string? hata)
    {
        // Only a live session that still awaits second-step enrolment may see this screen; a
        // missing cookie, an unknown session or a finished one is redirected to the root.
        string? anahtar = b.Request.Cookies[Cerez];
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(anahtar);
        if (oturum == null || !oturum.KayitBekliyor || anahtar == null)
            return Results.Redirect("/");

        KurulumBilgisi kurulum;
        try
        {
            // The lock plus the cache lookup make repeated or concurrent visits from the same
            // cookie reuse one enrolment; without them each refresh would call TotpKaydiAc again
            // for the same user.
            lock (_kayitKilidi)
            {
                if (!_kayitlar.TryGetValue(anahtar, out kurulum!))
                {
                    using EvleBex.Core.Depo.KullaniciDeposu depo =
                        EvleBex.Core.Depo.KullaniciDeposu.
                            Ac(Guncel());
                    // The enrolment is opened with freshly read settings and a user store that is
                    // disposed as soon as this block ends.
                    kurulum = new Dogrulayici(Guncel(), depo)
                        .TotpKaydiAc(oturum.Kullanici);
                    // The entry is keyed by the cookie value and is removed only by KayitTamamla,
                    // after the store has accepted a code.
                    _kayitlar[anahtar] = kurulum;
                    _gunluk.Yaz($"Portal: ikinci adim kaydi acildi ({oturum.Kullanici}) " +
                           $"- {b.Connection.RemoteIpAddress}");
                }
            }
        }
        catch (Exception e)
        {
            // Store or enrolment failures are logged with exception type and message, and the user
            // sees the sign-in page with a generic message rather than the error text.
            _gunluk.Yaz("Portal: kayit acilamadi: " +
                   e.GetType().Name + ": " + e.Message);
            return Sayfa.Giris(Guncel(),
                "Kayıt açılamadı. Yöneticinize başvurun.",
                IstekDili(b));
        }

        Ayarlar g = Guncel();
        // The secret, QR image and backup codes all come from the cached enrolment, so every
        // render for one cookie shows the same QR code.
        return Sayfa.Kayit(g, oturum.Kullanici,
            QrVeriAdresi(kurulum.Adres), kurulum.GizliOkunakli,
            kurulum.YedekKodlar, hata, IstekDili(b, g));
    }

    /// <summary>Adresi PNG bicimli QR kodu veri adresine cevirir.</summary>
    private static string QrVeriAdresi(string adres)
    {
        using QRCodeGenerator uretici = new();
        using QRCodeData veri = uretici.CreateQrCode(
            adres, QRCodeGenerator.ECCLevel.Q);
        // Each QR module is drawn 6 pixels wide and the quiet-zone border is kept; ECC level Q
        // lets a reader recover the data with about a quarter of the code damaged.
        byte[] png = new PngByteQRCode(veri).GetGraphic(6, drawQuietZones: true);
        // The PNG is embedded as a Base64 data URL, which the portal's Content-Security-Policy
        // permits through img-src data:.
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }

    /// <summary>
    /// Parolayi ve gerekiyorsa ikinci adim kodunu dogrular. Hata metni
    /// basarisizlikta dolu gelir; KayitGerek ikinci adim kaydi gerektiginde
    /// doner.
    /// </summary>
    private (string? Hata, IReadOnlyList<string> Gruplar, bool KayitGerek)
        Dogrula(string ad, string parola, string kod, HttpContext b)
    {
        // The address is used only in log lines; "?" stands in when the connection reports none.
        string ip = b.Connection.RemoteIpAddress?.ToString() ?? "?";

        // An empty name or password is rejected before WindowsGiris is called and logs nothing.
        if (ad.Length == 0 || parola.Length == 0)
            return ("Kullanıcı adı ve parola gerekli.",
                Array.Empty<string>(), false);

        WindowsGiris.Sonuc sonuc = WindowsGiris.Dogrula(ad, parola);
        // A wrong password and a wrong code return the same message, so the reply does not show
        // which of the two failed.
        if (!sonuc.Basarili)
        {
            _gunluk.Yaz($"Portal: parola tutmadi ({ad}) - {ip}");
            return ("Kullanıcı adı, parola ya da kod hatalı.",
                Array.Empty<string>(), false);
        }

        // The name is normalised by Kurtarma.Sadelestir and that form is used for the store, the
        // log lines and, through Giris, the session.
        string kullanici = Kurtarma.Sadelestir(ad);
        Ayarlar g = Guncel();
        try
        {
            using EvleBex.Core.Depo.KullaniciDeposu depo =
                EvleBex.Core.Depo.KullaniciDeposu.Ac(g);
            Dogrulayici yetkili = new(g, depo);

            // When Sorulmali is false no code is asked; the settings then decide, from the user
            // and the Windows groups, between requiring enrolment (third value true) and letting
            // the user in on the password alone.
            if (!yetkili.Sorulmali(kullanici))
            {
                if (g.IkinciAdimGerekli(kullanici, sonuc.Gruplar))
                {
                    _gunluk.Yaz($"Portal: ikinci adim kaydi gerekli ({kullanici}) - {ip}");
                    return (null, sonuc.Gruplar, true);
                }
                _gunluk.Yaz($"Portal: giris, ikinci adim kaydi yok ({kullanici}) - {ip}");
                return (null, sonuc.Gruplar, false);
            }

            // The code is looked at only after the password passed; an empty code gets its own
            // message, and Giris still counts it as a failed attempt like any other error.
            if (kod.Length == 0)
                return ("Doğrulama kodu gerekli.",
                    Array.Empty<string>(), false);

            // Dogrula's result is used only through Gecerli; a rejected code is logged with the
            // normalised name and the remote address.
            if (!yetkili.Dogrula(kullanici, kod).Gecerli)
            {
                _gunluk.Yaz($"Portal: kod tutmadi ({kullanici}) - {ip}");
                return ("Kullanıcı adı, parola ya da kod hatalı.",
                    Array.Empty<string>(), false);
            }

            _gunluk.Yaz($"Portal: giris ({kullanici}) - {ip}");
            // Success returns a null error together with the groups from the Windows check, which
            // Giris stores in the session.
            return (null, sonuc.Gruplar, false);
        }
        catch (Exception hata)
        {
            // Any exception from the store or verifier becomes a generic error, which Giris also
            // counts as a failed attempt when protection is on.
            _gunluk.Yaz("Portal: dogrulama hatasi: " +
                   hata.GetType().Name + ": " + hata.Message);
            return ("Doğrulama yapılamadı. Yöneticinize başvurun.",
                Array.Empty<string>(), false);
        }
    }

    /// <summary>Giris sonrasi liste: kullanicinin acabilecegi uygulamalar.</summary>
    private IResult Liste(HttpContext b)
    {
        string? anahtar = b.Request.Cookies[Cerez];
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(anahtar);
        // Without a session, the sign-in page is rendered directly at "/" instead of redirecting.
        if (oturum == null)
        {
            Ayarlar ayar = Guncel();
            return Sayfa.Giris(ayar, null, IstekDili(b, ayar));
        }
        // Sessions that still await enrolment never see the app list.
        if (oturum.KayitBekliyor)
            return Results.Redirect("/kayit");

        Ayarlar g = Guncel();
        // Every catalog entry is checked with the same settings snapshot g, so one request uses
        // one permission set; a rule that throws only hides its own app.
        List<Uygulama> goruntulenebilir =
            UygulamaKatalogu.Listele()
                .Where(u => YetkiVar(u.Takma, oturum, g))
                .ToList();
        // AdresUyarisi adds a hint only when the host used differs from the configured server
        // name.
        return Sayfa.Liste(g, oturum.Kullanici, goruntulenebilir,
            IstekDili(b, g), AdresUyarisi(b));
    }

    /// <summary>Girisin kendisi.</summary>
    private async Task<IResult> Giris(HttpContext b)
    {
        IFormCollection gelen = await b.Request.ReadFormAsync().ConfigureAwait(false);
        // Name and code are trimmed, the password is not, so spaces at either end of a password
        // are kept.
        string ad = (gelen["kullanici"].ToString() ?? "").Trim();
        string parola = gelen["parola"].ToString() ?? "";
        string kod = (gelen["kod"].ToString() ?? "").Trim();
        string ip = b.Connection.RemoteIpAddress?.ToString() ?? "?";
        DateTimeOffset simdi = DateTimeOffset.Now;
        Ayarlar g = Guncel();
        // Rate limiting applies when attack protection is on, unless YerelAgiMuafTut is set and
        // YerelMi returns true for this address; in that case korumali is false and failures are
        // not counted.
        bool korumali = g.SaldiriKorumasi
                        && (!g.YerelAgiMuafTut
                            || !GirisKisitlayici.YerelMi(ip));

        // A blocked address is refused before any password check, so no Windows logon attempt is
        // made for it.
        if (korumali
            && _girisSiniri.Engelli(ip, simdi, out TimeSpan geri))
        {
            // Remaining minutes are truncated and then incremented: 4 minutes 10 seconds logs 5,
            // and 30 seconds logs 1.
            _gunluk.Yaz($"Portal: cok fazla basarisiz deneme, engellendi ({ip}), " +
                   $"kalan {(int)geri.TotalMinutes + 1} dk");
            return Sayfa.Giris(g,
                "Çok fazla başarısız deneme. Birkaç dakika sonra tekrar deneyin.",
                IstekDili(b, g));
        }

        (string? hata, IReadOnlyList<string> gruplar, bool kayit) =
            Dogrula(ad, parola, kod, b);
        if (hata != null)
        {
            // Only failures under protection are counted, with the threshold, counting window and
            // block length taken from this request's settings.
            if (korumali)
                _girisSiniri.Basarisiz(ip, g.BasarisizEsik,
                    g.SayimDakika, g.EngelDakika, simdi);
            return Sayfa.Giris(g, hata, IstekDili(b, g));
        }

        // Success is reported to the limiter whether or not protection is on.
        _girisSiniri.Basarili(ip);

        // Tarayici gecidi acik ise gecitten parola ozeti alinir.
        string? parolaOzeti = null;
        // The gateway switch here is read from the startup settings in _ayar, while the gateway
        // address fields come from a fresh read.
        if (_ayar.WebTarayici)
        {
            Ayarlar gecit = Guncel();
            // The first attempt resolves the gateway with localhost as host; a second attempt
            // against WebGecitKonak is made only when the first returned no hash and that host is
            // set.
            string? adres = TarayiciGecidi.Coz(gecit.WebGecitAdresi,
                "localhost", null, gecit.WebGecitPort, gecit.WebGecitYol);
            // An address that cannot be resolved is passed on as an empty string.
            parolaOzeti =
                await TarayiciGecidi.OzetAlAsync(adres ?? "", parola).
                    ConfigureAwait(false);
            if (parolaOzeti == null
                && gecit.WebGecitKonak.Trim().Length > 0)
            {
                adres = TarayiciGecidi.Coz(gecit.WebGecitAdresi,
                    null, gecit.WebGecitKonak, gecit.WebGecitPort,
                    gecit.WebGecitYol);
                parolaOzeti =
                    await TarayiciGecidi.OzetAlAsync(adres ?? "", parola).
                        ConfigureAwait(false);
            }
            // Without a hash the session still opens; UygulamaAc then finds ParolaOzeti null and
            // hands out the RDP file.
            if (parolaOzeti == null)
                _gunluk.Yaz("Portal: gecitten parola ozeti alinamadi; " +
                       "uygulamalar baglanti dosyasiyla acilacak.");
        }

        // The enrolment flag from Dogrula is stored in the session; the returned key is the cookie
        // value that every other handler looks up.
        string anahtar = _oturumlar.Ac(
            EvleBex.Core.Ayar.Kurtarma.Sadelestir(ad), gruplar,
            simdi: null, parolaOzeti, kayitBekliyor: kayit);
        // HttpOnly keeps the key out of page scripts, Secure limits it to HTTPS, Lax still sends
        // it on top-level navigations, and IsEssential keeps consent policies from dropping it.
        b.Response.Cookies.Append(Cerez, anahtar, new()
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Lax,
            IsEssential = true
        });

        // Yalniz ayni siteye ait goreli hedeflere geri donulur.
        string hedef = (gelen["hedef"].ToString() ?? "").Trim();
        // Only local paths below 256 characters; "//" and "/\" are excluded because a browser
        // treats them as another host.
        bool guvenli = hedef.StartsWith('/')
                       && !hedef.StartsWith("//")
                       && !hedef.StartsWith("/\\")
                       && hedef.Length < 256;

        // Enrolment comes before the requested target: a user who must enrol always goes to /kayit
        // first.
        if (kayit)
            return Results.Redirect("/kayit");
        return Results.Redirect(guvenli ? hedef : "/");
    }

    /// <summary>Gecidin bildirdigi sekme jetonunu oturumla eslestirir.</summary>
    private void OturumuOgren(string govde, string kullanici)
    {
        string? jeton;
        // Only a string property "jeton" on a root JSON object is used; any other shape leaves
        // jeton null and the method returns.
        try
        {
            using JsonDocument belge = JsonDocument.Parse(govde);
            jeton = belge.RootElement.ValueKind == JsonValueKind.Object
                    && belge.RootElement.TryGetProperty("jeton", out JsonElement deger)
                    && deger.ValueKind == JsonValueKind.String
                ? deger.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is dropped without a log line; GecitDurumu has already logged the
            // body.
            return;
        }

        if (string.IsNullOrWhiteSpace(jeton))
            return;

        try
        {
            // Ogren matches the token against the current session list and reports a session id
            // and a status text; a failed match whose status is "biliniyor" is not logged.
            if (_oturumIzi.Ogren(jeton, OturumServisi.Listele(),
                    out uint kimlik, out string durum))
                _gunluk.Yaz($"Portal: {kullanici} sekmesi oturum #{kimlik} ile eslesti " +
                            $"({durum}); sekme kapaninca kapatilacak.");
            else if (durum != "biliniyor")
                _gunluk.Yaz($"Portal: {kullanici} sekmesi oturumla eslesmedi - {durum}. " +
                            "Sekme kapaninca oturum kapatilamayacak.");
        }
        catch (Exception hata)
        {
            // Errors from listing sessions or matching are logged and swallowed, so GecitDurumu
            // still answers 200.
            _gunluk.Yaz("Portal: oturum izi ogrenilemedi: " +
                        hata.GetType().Name + ": " + hata.Message);
        }
    }

    /// <summary>Kullanicinin kendi bilgisayari cevap vermediginde gosterilen sayfa.</summary>
    private static IResult MakineUyarisi(Uygulama uyg, string makine, bool uyandirildi)
    {
        // Every value put into this HTML goes through this encoder, including the fixed reason
        // texts.
        static string K(string m) => WebUtility.HtmlEncode(m);

        // The caller passes mac != null, so a known MAC selects the first text even when waking is
        // switched off, and an unknown MAC selects the second.
        string neden = uyandirildi
            ? "Bilgisayarı uyandırmayı denedik ama açılmadı."
            : "Bilgisayarı uzaktan açabilmemiz için yöneticinizin ağ kartının adresini (MAC) tanımlaması gerekiyor.";
        string icerik =
            "<div style=\"max-width:560px;margin:8vh auto;padding:28px 32px;\r\n" +
            "            font-family:Segoe UI,system-ui,sans-serif;color:#1f2937;\r\n" +
            "            border:1px solid #e5e7eb;border-radius:12px;background:#fff\">\r\n" +
            "  <h1 style=\"font-size:20px;color:#b45309;margin:0 0 12px\">\r\n" +
            "    " + K(uyg.GorunenAd) + " açılamıyor</h1>\r\n" +
            "  <p style=\"line-height:1.6;margin:0 0 12px\">\r\n" +
            "    Bu uygulama <b>" + K(makine) + "</b> adlı bilgisayarınızda\r\n" +
            "    çalışıyor ve o bilgisayar şu anda cevap vermiyor.</p>\r\n" +
            "  <p style=\"line-height:1.6;margin:0 0 12px\">" + K(neden) + "</p>\r\n" +
            "  <p style=\"line-height:1.6;margin:0 0 12px\">\r\n" +
            "    <b>Yapılacak:</b> bilgisayarınızın açık olduğundan ve ağa\r\n" +
            "    bağlı olduğundan emin olun, sonra tekrar deneyin.</p>\r\n" +
            "  <p style=\"line-height:1.6;margin:0\"><a href=\"/\">Uygulamalara dön</a></p>\r\n" +
            "</div>";
        // The page is returned as a full HTML document with an explicit UTF-8 content type and
        // does not use the Sayfa templates.
        return Results.Content(
            "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>" +
            K(uyg.GorunenAd) + "</title></head><body style=\"margin:0;background:#f8fafc\">" +
            icerik + "</body></html>",
            "text/html; charset=utf-8");
    }

    /// <summary>Portal guvenilir sertifika kullanmadiginda gosterilen sayfa.</summary>
    private static IResult SertifikaUyarisi(Uygulama uyg)
    {
        static string K(string m) => WebUtility.HtmlEncode(m);

        // Apart from the encoded app name the text is fixed; UygulamaAc shows it in browser mode
        // when the certificate is missing, self-signed or untrusted.
        string icerik =
            "<div style=\"max-width:560px;margin:8vh auto;padding:28px 32px;\r\n" +
            "            font-family:Segoe UI,system-ui,sans-serif;color:#1f2937;\r\n" +
            "            border:1px solid #e5e7eb;border-radius:12px;background:#fff\">\r\n" +
            "  <h1 style=\"font-size:20px;color:#b45309;margin:0 0 12px\">\r\n" +
            "    " + K(uyg.GorunenAd) + " açılamıyor</h1>\r\n" +
            "  <p style=\"line-height:1.6;margin:0 0 12px\">\r\n" +
            "    Bu portal <b>güvenilir bir sertifika kullanmıyor</b> (kendi\r\n" +
            "    imzaladığı sertifika). Sayfa açılıyor ama uygulamanın\r\n" +
            "    görüntüsünü taşıyan güvenli bağlantıyı (WebSocket) tarayıcı\r\n" +
            "    sessizce reddettiği için ekran boş kalır.</p>\r\n" +
            "  <p style=\"line-height:1.6;margin:0 0 12px\">\r\n" +
            "    <b>Çözüm:</b> Yönetim konsolunda <b>Sertifika</b> sekmesinden\r\n" +
            "    ücretsiz bir sertifika alın ve portala IP ile değil, o\r\n" +
            "    <b>alan adıyla</b> girin.</p>\r\n" +
            "  <p style=\"line-height:1.6;margin:0;color:#6b7280;font-size:13px\">\r\n" +
            "    Bu ekran, boş ekranla baş başa kalmayın diye gösteriliyor.</p>\r\n" +
            "</div>";
        return Results.Content(
            "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>" +
            K(uyg.GorunenAd) + "</title></head><body style=\"margin:0;background:#f8fafc\">" +
            icerik + "</body></html>",
            "text/html; charset=utf-8");
    }

    /// <summary>
    /// This overload reads settings itself; loops over many apps pass one snapshot to the other
    /// overload instead.
    /// </summary>
    private bool YetkiVar(string takma, WebOturumlari.Oturum oturum) =>
        YetkiVar(takma, oturum, Guncel());

    /// <summary>Oturumun uygulamayi acma yetkisi var mi?</summary>
    private bool YetkiVar(string takma, WebOturumlari.Oturum oturum, Ayarlar a)
    {
        try
        {
            // Rule keys match the alias case-insensitively and the first match wins; with no match
            // the default pair has a null Value, which is handed to UygulamaYetkisi.Var as it is.
            KeyValuePair<string, string[]> kural = a.WebYetkiler
                .FirstOrDefault(y => y.Key.Equals(takma, StringComparison.OrdinalIgnoreCase));
            return UygulamaYetkisi.Var(kural.Value, oturum.Kullanici, oturum.Gruplar);
        }
        catch (Exception hata)
        {
            _gunluk.Yaz($"Portal: yetki okunamadi ({takma}): {hata.GetType().Name}: {hata.Message}");
            // Any error denies access, so the app is hidden from the list and opening it returns
            // 404.
            return false;
        }
    }

    /// <summary>
    /// GET /kayit shows the enrolment screen with no error message.
    /// </summary>
    private IResult KayitGoster(HttpContext b) => KayitEkrani(b, null);

    /// <summary>Ikinci adim kaydini girilen kodla tamamlar.</summary>
    private async Task<IResult> KayitTamamla(HttpContext b)
    {
        string? anahtar = b.Request.Cookies[Cerez];
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(anahtar);
        // The same guard as KayitEkrani: only a session awaiting enrolment, with its cookie, may
        // post a code.
        if (oturum == null || !oturum.KayitBekliyor || anahtar == null)
            return Results.Redirect("/");

        IFormCollection gelen = await b.Request.ReadFormAsync().ConfigureAwait(false);
        string kod = (gelen["kod"].ToString() ?? "").Trim();
        // An empty code re-renders the screen, which reuses the cached enrolment, so the QR code
        // stays the same.
        if (kod.Length == 0)
            return KayitEkrani(b, "Doğrulama kodu gerekli.");

        try
        {
            using EvleBex.Core.Depo.KullaniciDeposu depo =
                EvleBex.Core.Depo.KullaniciDeposu.Ac(Guncel());
            // A false result from KurulumuTamamla keeps the session in enrolment and re-renders
            // with a hint.
            if (!new Dogrulayici(Guncel(), depo).KurulumuTamamla(oturum.Kullanici, kod))
            {
                _gunluk.Yaz($"Portal: kayit kodu tutmadi ({oturum.Kullanici}) " +
                            $"- {b.Connection.RemoteIpAddress}");
                return KayitEkrani(b, "Kod tutmadı. Uygulamadaki güncel kodu yazın.");
            }
        }
        catch (Exception hata)
        {
            _gunluk.Yaz("Portal: kayit tamamlanamadi: " +
                        hata.GetType().Name + ": " + hata.Message);
            return KayitEkrani(b, "Kayıt tamamlanamadı. Yöneticinize başvurun.");
        }

        // Only after the store accepted the code is the session marked complete and the cached
        // enrolment dropped, under the same lock used to create it.
        _oturumlar.KaydiTamamla(anahtar);
        lock (_kayitKilidi)
        {
            _kayitlar.Remove(anahtar);
        }
        _gunluk.Yaz($"Portal: ikinci adim kaydi tamamlandi ({oturum.Kullanici}) " +
                    $"- {b.Connection.RemoteIpAddress}");
        return Results.Redirect("/");
    }

    /// <summary>Gecit sayfasinin gonderdigi durum bilgisini gunluge yazar.</summary>
    private async Task<IResult> GecitDurumu(HttpContext b)
    {
        // Calls without a session get 401; sessions still awaiting enrolment are accepted here.
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        if (oturum == null)
            return Results.Unauthorized();

        using StreamReader okuyucu = new(b.Request.Body, Encoding.UTF8);
        // The body is cut to 2048 characters and line breaks become spaces, so one report stays on
        // one log line.
        string govde = await okuyucu.ReadToEndAsync().ConfigureAwait(false);
        if (govde.Length > 2048)
            govde = govde.Substring(0, 2048);
        _gunluk.Yaz($"Gecit durumu ({oturum.Kullanici} - {b.Connection.RemoteIpAddress}): " +
                    govde.Replace("\r", " ").Replace("\n", " "));
        OturumuOgren(govde, oturum.Kullanici);
        return Results.Ok();
    }

    /// <summary>Sekme kapaninca ona bagli dosya izini ve oturumu birakir.</summary>
    private async Task<IResult> OturumBirak(HttpContext b)
    {
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        if (oturum == null)
            return Results.Unauthorized();

        using StreamReader okuyucu = new(b.Request.Body, Encoding.UTF8);
        // The body is the tab token as plain text; empty or longer than 64 characters is answered
        // with a plain 200 and nothing else.
        string jeton = (await okuyucu.ReadToEndAsync().ConfigureAwait(false)).Trim();
        if (jeton.Length > 64 || jeton.Length == 0)
            return Results.Ok();

        // The tab's file watching is closed whether or not sessions are closed with the tab.
        _dosyaKapisi.Kapat(jeton);
        if (!Guncel().WebSekmeKapaninca)
            return Results.Ok();

        try
        {
            IReadOnlyList<OturumBilgisi> oturumlar = OturumServisi.Listele();
            // Birak returns the session id tied to this token, or null when it knows none.
            uint? birakilan = _oturumIzi.Birak(jeton, oturumlar);
            if (birakilan == null)
                return Results.Ok();
            uint kimlik = birakilan.Value;

            // The id must still be in the same session list; otherwise there is nothing left to
            // close.
            if (oturumlar.All(o => o.Kimlik != kimlik))
                return Results.Ok();

            // Kapatilabilir checks the list for this id and the user; when it refuses, the session
            // is left open and only a log line is written.
            if (!PortalOturumIzi.Kapatilabilir(oturumlar, kimlik, oturum.Kullanici))
            {
                _gunluk.Yaz($"Portal: oturum #{kimlik} kapatilmadi; " +
                            $"artik {oturum.Kullanici} kullanicisina ait degil.");
                return Results.Ok();
            }

            // Kapat's result only selects the log line; the reply is 200 in every case.
            if (OturumServisi.Kapat(kimlik))
                _gunluk.Yaz($"Portal: sekme kapandi, oturum #{kimlik} kapatildi " +
                            $"({oturum.Kullanici}).");
            else
                _gunluk.Yaz($"Portal: oturum #{kimlik} kapatilamadi ({oturum.Kullanici}).");
        }
        catch (Exception hata)
        {
            _gunluk.Yaz("Portal: oturum kapatilamadi: " +
                        hata.GetType().Name + ": " + hata.Message);
        }
        return Results.Ok();
    }

    /// <summary>Sekme icin indirilmeye hazir dosya var mi?</summary>
    private IResult DosyaVar(HttpContext b, string j)
    {
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        if (oturum == null)
            return Results.Unauthorized();

        // With downloads off, an empty JSON object is returned, the same shape as "nothing ready".
        if (!Guncel().WebDosyaIndir)
            return Results.Json(new { });

        // The poll is logged only when IlkSoru returns true for this tab token.
        if (_dosyaKapisi.IlkSoru(j))
            _gunluk.Yaz("Portal: " + oturum.Kullanici + " sekmesi dosya sormaya basladi.");

        try
        {
            (string, string)? siradaki =
                _dosyaKapisi.Siradaki(j, oturum.Kullanici, DateTimeOffset.Now);
            if (siradaki == null)
                return Results.Json(new { });
            (string, string) dosya = siradaki.Value;

            _gunluk.Yaz($"Portal: {oturum.Kullanici} icin dosya hazir, " +
                        $"indiriliyor: {dosya.Item2}");
            return Results.Json(new { kimlik = dosya.Item1, ad = dosya.Item2 });
        }
        catch (Exception hata)
        {
            _gunluk.Yaz("Portal: dosya taranamadi: " +
                        hata.GetType().Name + ": " + hata.Message);
            // Scan errors are logged and reported as "nothing ready", so the page's poll does not
            // fail.
            return Results.Json(new { });
        }
    }

    /// <summary>Hazir dosyayi indirir.</summary>
    private IResult DosyaAl(HttpContext b, string j, string k)
    {
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        if (oturum == null)
            return Results.Unauthorized();

        // Yol gives a path only for a matching tab token, user and id; a null result or a file
        // that no longer exists gives 404.
        string? yol = _dosyaKapisi.Yol(j, oturum.Kullanici, k);
        if (yol == null || !File.Exists(yol))
            return Results.NotFound();

        try
        {
            // The share flags let other processes keep writing to or delete the file while it is
            // sent; Results.File owns the stream and disposes it after the response.
            return Results.File(
                new FileStream(yol, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete),
                "application/octet-stream", Path.GetFileName(yol));
        }
        catch (Exception hata) when (hata is IOException or UnauthorizedAccessException)
        {
            _gunluk.Yaz($"Portal: dosya verilemedi ({Path.GetFileName(yol)}): " +
                        $"{hata.GetType().Name}: {hata.Message}");
            // IO and access errors while opening give 404; other exception types are not caught
            // here.
            return Results.NotFound();
        }
    }

    private IResult Cikis(HttpContext b)
    {
        // The session is closed server-side, then the cookie is deleted in the response.
        _oturumlar.Kapat(b.Request.Cookies[Cerez]);
        b.Response.Cookies.Delete(Cerez);
        return Results.Redirect("/");
    }

    /// <summary>
    /// Uygulamayi acar: gecit kullanilabiliyorsa tarayicida, yoksa
    /// baglanti dosyasi indirilerek.
    /// </summary>
    private IResult UygulamaAc(HttpContext b, string takma)
    {
        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        if (oturum == null)
            return Results.Redirect("/");
        if (oturum.KayitBekliyor)
            return Results.Redirect("/kayit");

        string kullanici = oturum.Kullanici;
        // Unknown aliases and unpermitted ones both return 404, so the reply does not show whether
        // an app exists.
        Uygulama? uyg = UygulamaKatalogu.Bul(takma);
        if (uyg == null)
        {
            _gunluk.Yaz("Portal: bilinmeyen uygulama istendi (" + takma + ") - " + kullanici);
            return Results.NotFound();
        }
        if (!YetkiVar(uyg.Takma, oturum))
        {
            _gunluk.Yaz("Portal: yetkisiz uygulama istendi (" + uyg.Takma + ") - " + kullanici);
            return Results.NotFound();
        }

        Ayarlar g = Guncel();
        // The RDP fallback targets WebSunucuAdi, or this machine's name when that setting is
        // blank.
        string sunucu = string.IsNullOrWhiteSpace(g.WebSunucuAdi)
            ? Environment.MachineName
            : g.WebSunucuAdi;

        if (g.WebTarayici)
        {
            // In browser mode the certificate is checked first: a missing, self-signed or
            // untrusted one shows the warning page and ends the request, with no RDP fallback.
            Sertifika.Bilgi? bilgi = Sertifika.Bak(g);
            if (bilgi == null || bilgi.KendiImzali || !bilgi.Guvenilir)
            {
                _gunluk.Yaz($"Portal: {kullanici} -> {uyg.GorunenAd} acilamadi; " +
                            "portal guvenilir sertifika kullanmiyor (WebSocket reddedilir).");
                return SertifikaUyarisi(uyg);
            }
        }

        if (g.WebTarayici)
        {
            // The browser path needs the password hash taken at sign-in; without it the code falls
            // through to the RDP file.
            string? ozet = oturum.ParolaOzeti;
            if (ozet != null)
            {
                // The gateway root comes from the portal host when the gateway is served through
                // the portal port, otherwise from the gateway settings and the request host.
                string? gecitKoku = g.WebGecitPortaldan
                    ? TarayiciGecidi.PortaldanCoz(b.Request.Host.Value, g.WebGecitYol)
                    : TarayiciGecidi.Coz(g.WebGecitAdresi, b.Request.Host.Value,
                        g.WebGecitKonak, g.WebGecitPort, g.WebGecitYol);
                bool gecitKurulu = GecitServisi.Kurulu;

                string? kendiMakinesi = null;
                // A per-user machine is looked up only for one product code; otherwise a
                // configured mapping is just logged as unused.
                if (Urun.Kod == "rdtworemote")
                    kendiMakinesi = g.MakineBul(kullanici, oturum.Gruplar);
                else if (g.WebMakineler.Count > 0)
                    _gunluk.Yaz("Portal: makine eslemesi yazilmis ama bu urun " + Urun.Ad +
                                "; kendi bilgisayarina yonlendirme yalniz EvleBexRemote'ta calisir.");

                // Target order: the user's own machine, then WebGecitSunucu, then localhost if
                // gateway services are installed, else this machine's name; example: no mapping,
                // blank WebGecitSunucu, services installed gives localhost.
                string hedefMakine = kendiMakinesi
                                     ?? (g.WebGecitSunucu.Trim().Length > 0
                                         ? g.WebGecitSunucu.Trim()
                                         : gecitKurulu ? "localhost" : Environment.MachineName);
                // True when the session will run on this server; only then are single-session
                // checks, tab tracking and file watching applied.
                bool buradaAcilir = kendiMakinesi == null;

                if (kendiMakinesi != null && !Uyandirici.Ayakta(kendiMakinesi))
                {
                    // The wait is clamped to 0 to 180 seconds: 300 becomes 180, -5 becomes 0, and
                    // 0 means waking is off.
                    TimeSpan sabir = TimeSpan.FromSeconds(Math.Clamp(g.WebUyandirmaSaniye, 0, 180));
                    string? mac = g.MacBul(kendiMakinesi);
                    // Without a wait time or a known MAC the warning page is shown at once.
                    if (sabir == TimeSpan.Zero || mac == null)
                    {
                        _gunluk.Yaz("Portal: " + kendiMakinesi + " cevap vermiyor ve " +
                                    (mac == null ? "MAC adresi taninmiyor" : "uyandirma kapali") +
                                    "; " + kullanici + " icin uygulama acilamiyor.");
                        return MakineUyarisi(uyg, kendiMakinesi, mac != null);
                    }

                    _gunluk.Yaz($"Portal: {kendiMakinesi} kapali; uyandiriliyor " +
                                $"({mac}), en cok {sabir.TotalSeconds:0} sn beklenecek.");
                    // A wake signal is sent to the MAC, then Bekle blocks this request for up to
                    // sabir; false shows the warning page.
                    Uyandirici.Gonder(mac, _gunluk.Yaz);
                    if (!Uyandirici.Bekle(kendiMakinesi, sabir))
                    {
                        _gunluk.Yaz($"Portal: {kendiMakinesi} uyanmadi " +
                                    $"({sabir.TotalSeconds:0} sn).");
                        return MakineUyarisi(uyg, kendiMakinesi, true);
                    }
                    _gunluk.Yaz("Portal: " + kendiMakinesi + " uyandi.");
                }

                // The gateway URL carries target machine, user, hash and program; null means it
                // could not be built and the RDP file is used.
                string? gecitAdresi = TarayiciGecidi.Adres(gecitKoku ?? "", hedefMakine,
                    kullanici, ozet, TarayiciGecidi.Program(uyg), null);
                if (gecitAdresi != null)
                {
                    // The single-session check runs only on this server; a non-null engel is
                    // passed to the page and marked in the log.
                    string? engel = buradaAcilir ? TekOturum.Engel(kullanici, null) : null;
                    _gunluk.Yaz($"Portal: {kullanici} -> {uyg.GorunenAd} (tarayici, {hedefMakine})" +
                                (buradaAcilir
                                    ? ""
                                    : " - kullanicinin KENDI makinesi; oturum orada aciliyor, buradaki oturum sayaclari onu gormez") +
                                (engel == null ? "" : " - UYARI: tek oturum kisiti"));

                    // The same fields are handed to the page as GecitAlanlari only when the
                    // gateway is served through the portal port.
                    Sayfa.GecitAlanlari? alanlar = g.WebGecitPortaldan
                        ? new Sayfa.GecitAlanlari(hedefMakine, kullanici, ozet,
                            TarayiciGecidi.Program(uyg), null)
                        : null;
                    // The other permitted apps are listed for the gateway page, filtered with the
                    // same snapshot g.
                    List<Uygulama> digerleri =
                        UygulamaKatalogu.Listele()
                            .Where(x => YetkiVar(x.Takma, oturum, g))
                            .ToList();
                    // A fresh 32-hex-digit id names this tab and keys both the session track and
                    // the DosyaKapisi entry.
                    string sekme = Guid.NewGuid().ToString("N");

                    if (g.WebSekmeKapaninca && buradaAcilir)
                    {
                        try
                        {
                            // A tracking failure is only logged; the app still opens, but
                            // OturumBirak will have no session to release for this tab.
                            _oturumIzi.Ac(kullanici, OturumServisi.Listele(),
                                DateTimeOffset.Now, sekme);
                        }
                        catch (Exception hata)
                        {
                            _gunluk.Yaz("Portal: oturum izi acilamadi: " +
                                        hata.GetType().Name + ": " + hata.Message);
                        }
                    }

                    bool dosyaIzleniyor = false;
                    if (g.WebDosyaIndir && buradaAcilir)
                    {
                        // The folder list can be empty before the user's session exists; the log
                        // line says so.
                        IReadOnlyList<string> klasorler = DosyaKapisi.Klasorler(kullanici);
                        dosyaIzleniyor = _dosyaKapisi.Ac(sekme, kullanici, klasorler,
                            DateTimeOffset.Now);
                        _gunluk.Yaz("Portal: " + kullanici + " icin izlenen klasorler: " +
                                    (klasorler.Count > 0
                                        ? string.Join(", ", klasorler)
                                        : "(henuz yok, oturum acilinca bakilacak)"));
                    }

                    return Sayfa.GecideGit(gecitAdresi, uyg, engel, alanlar, digerleri,
                        g.WebYeniSekme, sekme, IstekDili(b, g), dosyaIzleniyor);
                }
                _gunluk.Yaz("Portal: gecit adresi cozulemedi; baglanti dosyasina donuldu.");
            }
        }

        // Fallback: an RDP file for port 3389 with g.WebAgGecidi, encoded as UTF-8 without a
        // byte-order mark.
        string baglanti = RdpDosyasi.Uret(sunucu, uyg, kullanici, 3389, g.WebAgGecidi);
        _gunluk.Yaz("Portal: " + kullanici + " -> " + uyg.GorunenAd);
        return Results.File(new UTF8Encoding(false).GetBytes(baglanti),
            "application/x-rdp", RdpDosyasi.DosyaAdi(uyg));
    }
}
