/*
 * Tests the registry-backed app catalog, alias validation, permission matching, .rdp file text and
 * MAC address parsing in Uyandirici.
 */
using EvleBex.Core.Web;

namespace EvleBex.Tests;

public class UygulamaTests
{
    [Fact]
    public void Katalog_YayinlaGizleBulCikar_KayitDefterinde()
    {
        var defter = new Uygulama("defter", "Not Defteri", @"C:\Windows\notepad.exe", "/a", 0, true);
        Assert.True(UygulamaKatalogu.Yaz(defter, out _));
        // The with copy writes a second entry, so listing and lookups have two aliases to tell
        // apart.
        Assert.True(UygulamaKatalogu.Yaz(defter with { Takma = "hesap", GorunenAd = "Hesap", Argumanlar = "" }, out _));
        try
        {
            // Writing an existing alias replaces its entry, here making it hidden.
            Assert.True(UygulamaKatalogu.Yaz(defter with { Gorunur = false }, out _));

            // Listele leaves hidden apps out by default; Listele(true) includes them with every
            // field intact.
            Assert.DoesNotContain(UygulamaKatalogu.Listele(), u => u.Takma == "defter");
            Assert.Contains(UygulamaKatalogu.Listele(), u => u.Takma == "hesap");
            Assert.Equal(defter with { Gorunur = false }, UygulamaKatalogu.Listele(true).Single(u => u.Takma == "defter"));
            // Lookup by alias ignores letter case.
            Assert.Equal("Hesap", UygulamaKatalogu.Bul("HESAP")?.GorunenAd);

            Assert.True(UygulamaKatalogu.Sil("defter", out _));
            Assert.Null(UygulamaKatalogu.Bul("defter"));
            // Deleting a missing alias fails, and the problem text names the alias.
            Assert.False(UygulamaKatalogu.Sil("defter", out var sorun));
            Assert.Contains("defter", sorun);
        }
        finally
        {
            // Both entries are removed even when an assert above fails.
            UygulamaKatalogu.Sil("defter", out _);
            UygulamaKatalogu.Sil("hesap", out _);
        }
    }

    [Fact]
    public void Yaz_GecersizTakmaAdiReddeder()
    {
        // A space makes the alias invalid, while dots, dashes, underscores and digits are
        // accepted.
        Assert.False(UygulamaKatalogu.Yaz(new Uygulama("not defteri", "x", "x.exe", "", 0, true), out var sorun));
        Assert.NotEmpty(sorun);
        Assert.True(Uygulama.TakmaGecerli("vs-code_1.2"));
    }

    [Fact]
    public void Yetki_BosKuralHerkes_AdVeGrupEtkiAlaniVeHarfFarkiGozetmez()
    {
        // A null or empty rule list grants everyone. Domain prefixes and letter case are ignored
        // for both user and group names. Otherwise, a user matching no rule is refused.
        Assert.True(UygulamaYetkisi.Var(null, "ali", []));
        Assert.True(UygulamaYetkisi.Var([], "ali", []));
        Assert.True(UygulamaYetkisi.Var(["FIRMA\\Ali"], "ali", []));
        Assert.True(UygulamaYetkisi.Var(["muhasebe"], "veli", ["FIRMA\\Muhasebe"]));
        Assert.False(UygulamaYetkisi.Var(["muhasebe", "ali"], "veli", ["Satis"]));
    }

    [Fact]
    public void RdpDosyasi_RemoteAppAgGecidiYalnizVerilince()
    {
        var uyg = new Uygulama("defter", "Not Defteri", @"C:\Windows\notepad.exe", "", 0, true);

        // Lines end with CRLF. An empty gateway argument omits the gateway line, and no password
        // is ever written.
        var dogrudan = RdpDosyasi.Uret("sunucu.firma.com", uyg, "ali", 3389, "");
        Assert.Contains("full address:s:sunucu.firma.com:3389\r\n", dogrudan);
        Assert.Contains("remoteapplicationprogram:s:||defter\r\n", dogrudan);
        Assert.Contains("username:s:ali\r\n", dogrudan);
        Assert.DoesNotContain("gatewayhostname", dogrudan);
        Assert.DoesNotContain("password", dogrudan);

        // The gateway name is trimmed of surrounding spaces.
        Assert.Contains("gatewayhostname:s:rdg.firma.com\r\n", RdpDosyasi.Uret("sunucu", uyg, "ali", 3389, " rdg.firma.com "));
        Assert.Equal("defter.rdp", RdpDosyasi.DosyaAdi(uyg));
    }

    /// <summary>
    /// Dash-separated, dotted groups of four, and plain hex forms all give the same six bytes.
    /// </summary>
    [Theory]
    [InlineData("AA-BB-CC-DD-EE-0F")]
    [InlineData("AABB.CCDD.EE0F")]
    [InlineData("aabbccddee0f")]
    public void MacCoz_YayginBicimler(string mac) =>
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F }, Uyandirici.MacCoz(mac));

    /// <summary>
    /// Too few bytes, non-hex digits and misplaced separators all yield null.
    /// </summary>
    [Theory]
    [InlineData("AA-BB-CC-DD-EE")]
    [InlineData("AA-BB-CC-DD-EE-GG")]
    [InlineData("AAB-BCC-DDE-E0F")]
    public void MacCoz_BicimsizNull(string mac) => Assert.Null(Uyandirici.MacCoz(mac));
}
