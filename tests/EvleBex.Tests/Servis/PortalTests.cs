/*
 * Starts a real WebPortali on a free local port over HTTPS through AcikPortal, one per test.
 * Accounts come from SahteWindows files and apps from Yayin. The tests check status codes,
 * headers, page text in Turkish and English, firewall rule files and p.Gunluk lines. They cover
 * protocol and headers, rule removal when the portal is off, login and redirect targets, lockout
 * after failures, TOTP enrollment, permission-filtered app lists, wrong-host warnings and logout.
 * Form builds URL-encoded bodies for Gonder. Yayin writes catalog entries and removes them on
 * dispose.
 */
using System.Net;
using System.Text.RegularExpressions;
using EvleBex.Core.Web;
using OtpNet;

namespace EvleBex.Tests.Servis;

/// <summary>Portalin isleri: bos bir yerel portta HTTPS uzerinden gercek WebPortali.</summary>
public class PortalTests
{
    /// <summary>
    /// Firewall rule names; each rule is kept as a file of that name under Ortam.Windows/duvar,
    /// holding the port.
    /// </summary>
    private const string Portali = "EvleBex Web - web portali";
    private const string Gecidi = "EvleBex Web - web gecidi";

    [Fact]
    public async Task Baslangic_HttpsYalnizHttp11_BasliklarVeDuvarKurali()
    {
        // "hepsi" makes the portal listen on all network interfaces, as the log line below
        // confirms.
        using var p = AcikPortal.Baslat(a => a.WebAdres = "hepsi");
        // Asks for HTTP/2 but allows a lower version; the portal must answer with HTTP/1.1.
        var istek = new HttpRequestMessage(HttpMethod.Get, p.Adres + "/yok")
            { Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
        var yanit = await p.Istemci.SendAsync(istek);

        Assert.Equal(HttpStatusCode.NotFound, yanit.StatusCode);
        Assert.Equal(HttpVersion.Version11, yanit.Version);
        // A header may sit on the response or on its content, so both collections are checked.
        foreach (var b in new[] { "Strict-Transport-Security", "X-Content-Type-Options", "X-Frame-Options", "Content-Security-Policy" })
            Assert.True(yanit.Headers.Contains(b) || yanit.Content.Headers.Contains(b), b);
        Assert.True(File.Exists(Path.Combine(p.Veri, "web-sertifika.pfx")));
        Assert.True(SahteWindows.Var("duvar/" + Portali, p.Port.ToString()));
        Assert.Contains("kendi imzali sertifika uretildi", p.Gunluk);
        Assert.Contains($"Web portali acildi: {p.Port} portu, butun ag arayuzleri", p.Gunluk);
    }

    [Fact]
    public void PortalKapaliysa_IkiKuralDaKalkar()
    {
        // Creates both rules on free ports beforehand. A portal started with WebAcik false must
        // remove them and finish its run within 10 s.
        PortalDuvari.Ac(Ortam.BosPort(), _ => { }, "LocalSubnet");
        PortalDuvari.GecitAc(Ortam.BosPort(), _ => { }, "LocalSubnet");
        using var p = AcikPortal.Baslat(a => a.WebAcik = false);

        Assert.True(p.Calisma.Wait(TimeSpan.FromSeconds(10)));
        Assert.False(File.Exists(Path.Combine(Ortam.Windows, "duvar", Portali)));
        Assert.False(File.Exists(Path.Combine(Ortam.Windows, "duvar", Gecidi)));
        Assert.Contains("Web portali kapali", p.Gunluk);
    }

    [Fact]
    public async Task Giris_TurkceIngilizce_BosYanlisDogru()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "ayse:Gizli.123:Muhasebe");
        using var p = AcikPortal.Baslat();

        Assert.Contains("Uygulamalarınıza girmek için oturum açın.", await AcikPortal.Metin(p.Al("/")));
        var en = await AcikPortal.Metin(p.Al("/", dil: "en"));
        Assert.Contains("<html lang=\"en\">", en);
        Assert.Contains("Sign in", en);

        // An empty password gets its own message before any credential check.
        Assert.Contains("Kullanıcı adı ve parola gerekli.", await AcikPortal.Metin((await p.Giris("ayse", "")).Yanit));
        // A wrong password and an unknown user get the same message, and neither gets a cookie.
        foreach (var (ad, parola) in new[] { ("ayse", "yanlis"), ("kimseyok", "Gizli.123") })
        {
            var (yanlis, yok) = await p.Giris(ad, parola);
            Assert.Null(yok);
            Assert.Contains("Kullanıcı adı, parola ya da kod hatalı.", await AcikPortal.Metin(yanlis));
        }

        var (dogru, cerez) = await p.Giris("ayse", "Gizli.123");
        Assert.Equal(HttpStatusCode.Redirect, dogru.StatusCode);
        Assert.NotNull(cerez);
        var liste = await AcikPortal.Metin(p.Al("/", cerez));
        Assert.Contains("<span class=\"kim\">ayse</span>", liste);
        Assert.Contains("Portal: giris, ikinci adim kaydi yok (ayse)", p.Gunluk);

        // Girisin geri donus hedefi yalniz bu sitenin bir yolu olabilir.
        foreach (var (hedef, yer) in new[] { ("/ac/notepad", "/ac/notepad"), ("/\\baska.test/", "/") })
            Assert.Equal(yer, (await p.Gonder("/giris", Form(("kullanici", "ayse"), ("parola", "Gizli.123"), ("hedef", hedef)))).Headers.Location?.ToString());
    }

    [Fact]
    public async Task Giris_EsiktenSonra_AdresEngellenir()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "burak:Gizli.123:");
        // After two failures the address is blocked for 15 minutes, so the third attempt fails
        // even with the right password.
        using var p = AcikPortal.Baslat(a => (a.BasarisizEsik, a.EngelDakika) = (2, 15));

        await p.Giris("burak", "yanlis");
        await p.Giris("burak", "yanlis");
        var (yanit, cerez) = await p.Giris("burak", "Gizli.123");

        Assert.Null(cerez);
        Assert.Contains("Çok fazla başarısız deneme.", await AcikPortal.Metin(yanit));
        Assert.Contains("engellendi (127.0.0.1), kalan 15 dk", p.Gunluk);
    }

    [Fact]
    public async Task IkinciAdim_Zorunlu_KayitKodVeSonrakiGiris()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "cem:Gizli.123:");
        using var p = AcikPortal.Baslat(a => a.WebIkinciAdim = "zorunlu");

        var (ilk, cerez) = await p.Giris("cem", "Gizli.123");
        // With the second step required, the first login goes to enrollment rather than the app
        // list.
        Assert.Equal("/kayit", ilk.Headers.Location?.ToString());
        var kayit = await AcikPortal.Metin(p.Al("/kayit", cerez));
        Assert.Contains("src=\"data:image/png;base64,", kayit);
        // The secret is shown as base32 in space-separated groups, so the spaces are removed
        // before decoding.
        var gizli = Regex.Match(kayit, "<p class=\"gizli\"><code>([A-Z2-7 ]+)</code>").Groups[1].Value.Replace(" ", "");
        Assert.Matches("\\d{4}-\\d{4}", kayit);
        // Until enrollment is done, the app list redirects away.
        Assert.Equal(HttpStatusCode.Redirect, (await p.Al("/", cerez)).StatusCode);

        Assert.Contains("Kod tutmadı.", await AcikPortal.Metin(p.Gonder("/kayit", Form(("kod", "000000")), cerez)));
        // OtpNet's Totp defaults (30 s step, 6 digits, SHA-1) compute the current code from the
        // shown secret.
        var kod = new Totp(Base32Encoding.ToBytes(gizli)).ComputeTotp();
        Assert.Equal("/", (await p.Gonder("/kayit", Form(("kod", kod)), cerez)).Headers.Location?.ToString());
        Assert.Contains("<span class=\"kim\">cem</span>", await AcikPortal.Metin(p.Al("/", cerez)));

        // Once enrolled, a login without a code is refused and a login with the current code
        // succeeds.
        Assert.Contains("Doğrulama kodu gerekli.", await AcikPortal.Metin((await p.Giris("cem", "Gizli.123")).Yanit));
        var (son, yeni) = await p.Giris("cem", "Gizli.123", new Totp(Base32Encoding.ToBytes(gizli)).ComputeTotp());
        Assert.Equal("/", son.Headers.Location?.ToString());
        Assert.NotNull(yeni);
    }

    [Fact]
    public async Task Liste_YalnizYayinlananVeYetkili_YanlisAdresUyarisi()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "deniz:Gizli.123:Satis");
        // "gizli" is hidden, and muhasebe and satis are granted to groups. The user is in Satis,
        // so only herkes and satis are listed.
        using var uygulamalar = new Yayin(("herkes", true), ("gizli", false), ("muhasebe", true), ("satis", true));
        using var p = AcikPortal.Baslat(a =>
        {
            a.WebSunucuAdi = "portal.test";
            a.WebYetkiler = new() { ["muhasebe"] = ["Muhasebe"], ["satis"] = ["Satis"] };
        });
        var (_, cerez) = await p.Giris("deniz", "Gizli.123");

        var liste = await AcikPortal.Metin(p.Al("/", cerez));
        Assert.Contains("href=\"/ac/herkes\"", liste);
        Assert.Contains("href=\"/ac/satis\"", liste);
        Assert.DoesNotContain("/ac/gizli", liste);
        Assert.DoesNotContain("/ac/muhasebe", liste);
        Assert.DoesNotContain("class=\"uyari\"", liste);

        // A Host header other than the configured WebSunucuAdi adds a warning with the correct
        // https address and port.
        var uzak = await AcikPortal.Metin(p.Al("/", cerez, konak: "baska.ad"));
        Assert.Contains($"Bu adresle uygulamalar açılmaz. Doğru adres: <a href=\"https://portal.test:{p.Port}/\">", uzak);
    }

    [Fact]
    public async Task Cikis_OturumuBitirir_EskiCerezGecmez()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "ece:Gizli.123:");
        using var p = AcikPortal.Baslat();
        var (_, cerez) = await p.Giris("ece", "Gizli.123");

        // Logout clears the cookie value and also ends the session server-side: the old cookie
        // sees the login form and gets 401 from the download API.
        var cikis = await p.Gonder("/cikis", new StringContent(""), cerez);
        Assert.Equal(HttpStatusCode.Redirect, cikis.StatusCode);
        Assert.Contains("evlebex_portal=;", string.Join(" ", cikis.Headers.GetValues("Set-Cookie")));
        Assert.Contains("name=\"parola\"", await AcikPortal.Metin(p.Al("/", cerez)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await p.Al("/dosya-var?j=x", cerez)).StatusCode);
    }

    internal static FormUrlEncodedContent Form(params (string, string)[] alanlar) =>
        new(alanlar.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2)));
}

/// <summary>Bir test icin kayit defterinde (RemoteApp listesi) yayinlanan uygulamalar; sonra kaldirilir.</summary>
internal sealed class Yayin : IDisposable
{
    /// <summary>
    /// The aliases are kept so Dispose can remove every entry this instance wrote.
    /// </summary>
    private readonly string[] _takmalar;

    public Yayin(params (string Takma, bool Gorunur)[] uygulamalar)
    {
        // The display name is the upper-cased alias and the path is under Program Files. A failed
        // write fails the test with the returned problem text.
        _takmalar = uygulamalar.Select(u => u.Takma).ToArray();
        foreach (var (takma, gorunur) in uygulamalar)
            Assert.True(UygulamaKatalogu.Yaz(new Uygulama(takma, takma.ToUpperInvariant(), @"C:\Program Files\" + takma + ".exe", "", 0, gorunur), out var sorun), sorun);
    }

    public void Dispose()
    {
        // Removal results are ignored, so an entry that is already gone does not break cleanup.
        foreach (var t in _takmalar) UygulamaKatalogu.Sil(t, out _);
    }
}
