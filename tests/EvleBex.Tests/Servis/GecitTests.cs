/*
 * Checks how the portal opens a published app. It can answer with an .rdp file, a warning, an
 * embedded or redirecting gateway page, a proxied gateway path and WebSocket, tab-to-session
 * matching, or a one-time file download. Hazirla starts an HTTPS portal whose certificate is
 * issued from the test root, registers one account and one app, and signs in. It returns the
 * cookie and a Temiz that disposes all three. Tests call AcikPortal.Al and Gonder with that cookie
 * and read p.Gunluk. p.Degistir changes settings mid-test so one portal covers several branches.
 * Jeton takes the page token that the later endpoints require.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvleBex.Tests.Servis;

/// <summary>
/// Uygulama acma, portal uzerinden gecit, sekme oturumlari ve dosya indirme: test kokunden verilmis
/// sertifikali portal ve stubs/Sunucular'daki gecit.
/// </summary>
public class GecitTests
{
    /// <summary>Guvenilir sertifikali portal, bir kullanici ve bir uygulama; kullanici gecit ozetiyle girmis.</summary>
    private static async Task<(AcikPortal P, string Cerez, IDisposable Temizlik)> Hazirla(string ad)
    {
        // The account line is name, password and group list separated by colons; here the group
        // list is empty.
        var hesap = new SahteWindows().Ekle("hesaplar", ad + ":Gizli.123:");
        // The alias depends on the user name, so each test publishes its own visible app.
        var yayin = new Yayin(("defter" + ad, true));
        var p = AcikPortal.Baslat(a => (a.WebTarayici, a.WebGecitPortaldan, a.WebGecitPort, a.WebSunucuAdi) = (true, true, Sunucu.Https, "127.0.0.1"),
            v => SertifikaTests.KoktenVerilmis(v, "127.0.0.1"));
        var (_, cerez) = await p.Giris(ad, "Gizli.123");
        // The cookie is forced non-null. Temiz disposes the portal first, then the app, then the
        // account.
        return (p, cerez!, new Temiz(p, yayin, hesap));
    }

    [Fact]
    public async Task UygulamaAc_BilinmeyenYasak_RdpVeSertifikaUyarisi()
    {
        using var hesap = new SahteWindows().Ekle("hesaplar", "hakan:Gizli.123:");
        using var yayin = new Yayin(("acik1", true), ("yasak1", true));
        // yasak1 is granted only to another user, so for this user it answers 404 like an unknown
        // alias.
        using var p = AcikPortal.Baslat(a => a.WebYetkiler = new() { ["yasak1"] = ["baskasi"] });
        var (_, cerez) = await p.Giris("hakan", "Gizli.123");

        Assert.Equal(HttpStatusCode.NotFound, (await p.Al("/ac/yokboyle", cerez)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await p.Al("/ac/yasak1", cerez)).StatusCode);
        // Browser mode is off, so opening an allowed app returns an .rdp file that carries the
        // user name.
        var rdp = await p.Al("/ac/acik1", cerez);
        Assert.Equal("application/x-rdp", rdp.Content.Headers.ContentType?.MediaType);
        Assert.Contains("hakan", await rdp.Content.ReadAsStringAsync());

        // In browser mode with the portal's own self-made certificate, the page warns instead of
        // opening the app.
        p.Degistir(a => a.WebTarayici = true);
        Assert.Contains("güvenilir bir sertifika kullanmıyor", await AcikPortal.Metin(p.Al("/ac/acik1", cerez)));
    }

    [Fact]
    public async Task UygulamaAc_Guvenilir_GecitSayfasi_YonlendirmeVeOzetsizRdp()
    {
        var (p, cerez, temizlik) = await Hazirla("ilker");
        using var _ = temizlik;

        var sayfa = await AcikPortal.Metin(p.Al("/ac/defterilker", cerez));
        Assert.Contains("<iframe id=\"gecit\"", sayfa);
        // The page embeds JSON with the user name and a non-empty password digest for the gateway.
        Assert.Matches("\"kullanici\":\"ilker\",\"ozet\":\"[^\"]+\"", sayfa);

        // When the proxy is off, the page sends the browser straight to the gateway with
        // window.location.replace, and it has no iframe.
        p.Degistir(a => a.WebGecitPortaldan = false);
        sayfa = await AcikPortal.Metin(p.Al("/ac/defterilker", cerez));
        Assert.Contains("window.location.replace(u)", sayfa);
        Assert.DoesNotContain("<iframe", sayfa);

        // The gateway port now points at a port with nothing listening. A fresh login therefore
        // gets no digest, so /ac falls back to an .rdp file and logs the failure.
        p.Degistir(a => a.WebGecitPort = Ortam.BosPort());
        var (_, ozetsiz) = await p.Giris("ilker", "Gizli.123");
        Assert.Equal("application/x-rdp", (await p.Al("/ac/defterilker", ozetsiz)).Content.Headers.ContentType?.MediaType);
        Assert.Contains("gecitten parola ozeti alinamadi", p.Gunluk);
    }

    [Fact]
    public async Task Gecit_PortaldanVekil_OturumsuzReddedilir_WebSocket101()
    {
        var (p, cerez, temizlik) = await Hazirla("jale");
        using var _ = temizlik;

        // Without a cookie, a plain request gets 401, while a request that accepts HTML is
        // redirected to the portal root.
        Assert.Equal(HttpStatusCode.Unauthorized, (await p.Al("/Myrtille/")).StatusCode);
        var yonlenen = await p.Al("/Myrtille/", kabul: "text/html");
        Assert.Equal("/", yonlenen.Headers.Location?.ToString());

        // With a cookie, the request is proxied to the gateway, which redirects to a session path
        // containing "(S(".
        var gecit = await p.Al("/Myrtille/", cerez);
        Assert.Contains("(S(", gecit.Headers.Location?.ToString());
        // The absolute Location is cut back to a path, because Al takes paths relative to p.Adres.
        var form = await p.Al(gecit.Headers.Location!.ToString().Replace(p.Adres, ""), cerez);
        Assert.Contains("id=\"mainForm\"", await form.Content.ReadAsStringAsync());

        using var soket = new ClientWebSocket();
        // The cookie is set by hand, because this socket does not use the portal client's cookies.
        soket.Options.SetRequestHeader("Cookie", "evlebex_portal=" + cerez);
        // The callback accepts every server certificate, so the handshake does not depend on the
        // machine's trust store.
        soket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        // This option is needed for HttpStatusCode to be filled in after ConnectAsync, so 101 can
        // be checked.
        soket.Options.CollectHttpResponseDetails = true;
        await soket.ConnectAsync(new Uri($"wss://127.0.0.1:{p.Port}/Myrtille/(S(deneme))/handlers/SocketHandler.ashx"), default);
        Assert.Equal(WebSocketState.Open, soket.State);
        Assert.Equal(101, (int)soket.HttpStatusCode);
    }

    [Fact]
    public async Task Sekme_YeniOturumlaEslesir_BirakilincaKapanir()
    {
        var (p, cerez, temizlik) = await Hazirla("kaan");
        using var _ = temizlik;
        var jeton = Jeton(await AcikPortal.Metin(p.Al("/ac/defterkaan", cerez)));
        // A negative span puts times in the future. Saniye computes UtcNow minus -1 s, so the
        // session's login and last-input times are about one second after the page was opened.
        var sonra = TimeSpan.FromSeconds(-1);
        using var oturum = new SahteWindows().Ekle("oturumlar", SahteWindows.Oturum(81, "kaan", false, sonra, son: sonra));

        // Reporting the tab state with the page token makes the portal pair the tab with the
        // session that began after it, #81.
        await p.Gonder("/gecit-durum", new StringContent(JsonSerializer.Serialize(new { gecikme = 6000, jeton })), cerez);
        Assert.Contains("Portal: kaan sekmesi oturum #81 ile eslesti", p.Gunluk);

        // Releasing the token closes the paired session, and its line disappears from the
        // oturumlar file.
        Assert.Equal(HttpStatusCode.OK, (await p.Gonder("/oturum-birak", new StringContent(jeton), cerez)).StatusCode);
        Assert.Contains("Portal: sekme kapandi, oturum #81 kapatildi (kaan).", p.Gunluk);
        Assert.False(SahteWindows.Var("oturumlar", "81|kaan"));
    }

    [Fact]
    public async Task Dosya_UygulamaAcildiktanSonraKaydedilen_BirKezIner()
    {
        // The portal finds the user's Documents folder through the ProfilesDirectory registry
        // value, which points at this temporary profiles folder.
        var profiller = Ortam.GeciciKlasor("profiller");
        var belgeler = Directory.CreateDirectory(Path.Combine(profiller, "leyla", "Documents")).FullName;
        // eski.txt exists before the app is opened, so it is not offered later; only rapor.xlsx
        // is.
        File.WriteAllText(Path.Combine(belgeler, "eski.txt"), "once");
        using var profil = new SahteWindows().Deger(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProfilesDirectory", "expand", profiller);
        var (p, cerez, temizlik) = await Hazirla("leyla");
        using var _ = temizlik;
        var sayfa = await AcikPortal.Metin(p.Al("/ac/defterleyla", cerez));
        Assert.Contains("var indirme = true;", sayfa);
        var jeton = Jeton(sayfa);

        File.WriteAllText(Path.Combine(belgeler, "rapor.xlsx"), "rapor");
        // This gives the portal 2.5 s to notice the newly saved file before it is queried.
        await Task.Delay(2500);
        using var dosyaVar = JsonDocument.Parse(await AcikPortal.Metin(p.Al("/dosya-var?j=" + jeton, cerez)));
        Assert.Equal("rapor.xlsx", dosyaVar.RootElement.GetProperty("ad").GetString());
        // The id is opaque and may hold characters that need escaping in a query string, hence
        // EscapeDataString below.
        var kimlik = dosyaVar.RootElement.GetProperty("kimlik").GetString();

        var dosya = await p.Al($"/dosya-al?j={jeton}&k={Uri.EscapeDataString(kimlik!)}", cerez);
        Assert.Equal("rapor", await dosya.Content.ReadAsStringAsync());
        // After one download the same token reports no file, shown as an empty JSON object.
        Assert.Equal("{}", await AcikPortal.Metin(p.Al("/dosya-var?j=" + jeton, cerez)));
    }

    /// <summary>
    /// Returns the hex token from the page script. If there is no match, Groups[1].Value is an
    /// empty string.
    /// </summary>
    private static string Jeton(string sayfa) => Regex.Match(sayfa, "var jeton = \"([0-9a-f]+)\";").Groups[1].Value;

    /// <summary>
    /// Disposes its members in the order given. An exception from one member stops the ones after
    /// it.
    /// </summary>
    private sealed class Temiz : IDisposable
    {
        private readonly IDisposable[] hepsi;
        public Temiz(params IDisposable[] hepsi) => this.hepsi = hepsi;
        public void Dispose() { foreach (var d in hepsi) d.Dispose(); }
    }
}
