using EvleBex.Core.Web;

namespace EvleBex.Tests;

public class GecitTests
{
    [Fact]
    public void Coz_AyarAdresiSonraGecitKonagiSonraIstekKonagi()
    {
        // An explicit address wins over everything; it is trimmed and gets a trailing slash.
        Assert.Equal("https://gw.firma.com/yol/", TarayiciGecidi.Coz(" https://gw.firma.com/yol ", "localhost", "x", 443, "/Myrtille/"));
        // The path gains its missing slashes; the request host is used with the gateway port.
        Assert.Equal("https://127.0.0.1:8444/Myrtille/", TarayiciGecidi.Coz(null, "127.0.0.1", "", 8444, "Myrtille"));
        // The gateway host replaces the request host, and the request's port 8443 gives way to
        // 443.
        Assert.Equal("https://gw:443/gw/", TarayiciGecidi.Coz("", "portal.firma.com:8443", "gw", 443, "/gw/"));
        // An empty path falls back to the default path.
        Assert.Equal("https://portal.firma.com:443/Myrtille/", TarayiciGecidi.Coz(null, "portal.firma.com:8443", null, 443, ""));
        // An IPv6 literal keeps its brackets.
        Assert.Equal("https://[::1]:443/Myrtille/", TarayiciGecidi.Coz(null, "[::1]:8443", null, 443, ""));
        // With no usable host, or with port 0, there is no address.
        Assert.Null(TarayiciGecidi.Coz(null, null, " ", 443, ""));
        Assert.Null(TarayiciGecidi.Coz(null, "localhost", null, 0, ""));
    }

    [Fact]
    public void YolaAit_OnekVeAltYollari()
    {
        // The match ignores case, and the prefix must end at a path segment boundary.
        Assert.True(TarayiciGecidi.YolaAit("/myrtille", "/Myrtille"));
        Assert.True(TarayiciGecidi.YolaAit("/Myrtille/(S(a))/Default.aspx", "/Myrtille"));
        Assert.False(TarayiciGecidi.YolaAit("/MyrtilleX", "/Myrtille"));
        Assert.False(TarayiciGecidi.YolaAit(null, "/Myrtille"));
    }

    [Fact]
    public void Adres_PortalKipiVeDogrudanKip_SorguIleDoner()
    {
        var uyg = new Uygulama("hesap", "Hesap", @"C:\Program Files\Hesap\hesap.exe", "/firma 2", 0, true);
        var kok = TarayiciGecidi.PortaldanCoz("portal.firma.com:8443", "/Myrtille/");
        Assert.Equal("https://portal.firma.com:8443/Myrtille/", kok);

        var adres = TarayiciGecidi.Adres(kok!, "localhost", "ali", "AB12", TarayiciGecidi.Program(uyg), null)!;
        Assert.StartsWith("https://portal.firma.com:8443/Myrtille/?", adres);
        // These fields appear in this order, and an empty domain is still present.
        Assert.Contains("&server=localhost&domain=&user=ali&passwordHash=AB12&", adres);
        Assert.Contains("&program=" + Uri.EscapeDataString("\"C:\\Program Files\\Hesap\\hesap.exe\" /firma 2"), adres);
        Assert.EndsWith("&connect=Connect%21", adres);

        var dogrudan = TarayiciGecidi.Adres(TarayiciGecidi.Coz(null, "portal.firma.com:8443", null, 8444, "/Myrtille/")!,
            "localhost", "ali", "AB12", "notepad.exe", "FIRMA");
        Assert.StartsWith("https://portal.firma.com:8444/Myrtille/?", dogrudan);
        Assert.Contains("&domain=FIRMA&", dogrudan);
        // An empty root gives null instead of a relative link.
        Assert.Null(TarayiciGecidi.Adres("", "localhost", "ali", "AB12", "notepad.exe", null));
    }

    [Fact]
    public async Task OzetAlAsync_GecittenOzetGelir_CevapYoksaNull()
    {
        var ozet = await TarayiciGecidi.OzetAlAsync(Sunucu.HttpsAdres + "/Myrtille/", "Gizli:1");
        Assert.False(string.IsNullOrWhiteSpace(ozet));
        // The secret must not leak into the returned hash.
        Assert.DoesNotContain("Gizli", ozet);
        // An unreachable gateway gives null rather than an exception.
        Assert.Null(await TarayiciGecidi.OzetAlAsync("https://127.0.0.1:9/Myrtille/", "Gizli:1"));
    }

    [Fact]
    public void Duvar_KuralNetshIleAcilirGosterilirKaldirilir()
    {
        var gunluk = new List<string>();
        try
        {
            PortalDuvari.Ac(8443, gunluk.Add, "herkes");
            // The second call replaces the first rule: port 9443 with both ranges, joined without
            // the space.
            PortalDuvari.Ac(9443, gunluk.Add, "10.8.0.0/24, 192.168.1.0/24");
            var kural = Netsh("EvleBex Web - web portali");
            Assert.Contains("Enabled:                              Yes", kural);
            Assert.Matches(@"RemoteIP:\s+10\.8\.0\.0/24,192\.168\.1\.0/24", kural);
            Assert.Matches(@"LocalPort:\s+9443", kural);

            PortalDuvari.Kapat(gunluk.Add);
            Assert.DoesNotContain("Rule Name", Netsh("EvleBex Web - web portali"));
            PortalDuvari.GecitKapat(gunluk.Add);
            // Four calls must leave exactly three log lines.
            Assert.Equal(3, gunluk.Count);
        }
        finally { PortalDuvari.Kapat(_ => { }); }
    }

    [Theory]
    [InlineData(" localsubnet ", "LocalSubnet")]
    [InlineData("Any", "any")]
    public void Duzelt_Kapsam(string girilen, string beklenen) => Assert.Equal(beklenen, PortalDuvari.Duzelt(girilen));

    [Fact]
    public void GecitServisi_IkiServisDeGerekir_DurmusOlanCalismiyor()
    {
        try
        {
            Calistir("sc.exe", "create Myrtille.Services binPath= \"/bin/true\"");
            // Both services must exist; one alone does not count as installed.
            Assert.False(GecitServisi.Kurulu);
            Calistir("sc.exe", "create Myrtille.Admin.Services binPath= \"/bin/true\"");
            Assert.True(GecitServisi.Kurulu);
            // Created but not started counts as not running.
            Assert.False(GecitServisi.Calisiyor);
        }
        finally
        {
            Calistir("sc.exe", "delete Myrtille.Services");
            Calistir("sc.exe", "delete Myrtille.Admin.Services");
        }
    }

    private static string Netsh(string ad) => Calistir("netsh.exe", $"advfirewall firewall show rule name=\"{ad}\"");

    private static string Calistir(string dosya, string argumanlar)
    {
        // Only stdout is redirected. It is read to the end before WaitForExit, so a full pipe
        // cannot block the child.
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dosya, argumanlar) { RedirectStandardOutput = true })!;
        var cikti = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return cikti;
    }
}
