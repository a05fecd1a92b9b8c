using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Web;
using OtpNet;

namespace EvleBex.Tests;

public class IkinciAdimTests
{
    /// <summary>Kaydı açıp ilk doğru kodla tamamlar.</summary>
    internal static (Ayarlar, KurulumBilgisi) Kayitli(string ad = "ali")
    {
        var ayar = new Ayarlar { VeriKlasoru = Ortam.GeciciKlasor(), Yayinci = "Firma Portal" };
        using var depo = KullaniciDeposu.Ac(ayar);
        var bilgi = new Dogrulayici(ayar, depo).TotpKaydiAc(ad);
        // Enrollment stays pending until the first correct code completes it.
        Assert.True(new Dogrulayici(ayar, depo).KurulumuTamamla(ad, Kod(bilgi)));
        return (ayar, bilgi);
    }

    internal static string Kod(KurulumBilgisi b) =>
        new Totp(Base32Encoding.ToBytes(b.GizliOkunakli.Replace(" ", ""))).ComputeTotp();

    [Fact]
    public void Kayit_BekleyenKayit_IlkDogruKodlaHazir_SonraSorulur()
    {
        var ayar = new Ayarlar { VeriKlasoru = Ortam.GeciciKlasor(), Yayinci = "Firma Portal" };
        using (var depo = KullaniciDeposu.Ac(ayar))
        {
            var d = new Dogrulayici(ayar, depo);
            // A name given with a domain prefix is stored as plain lowercase.
            var bilgi = d.TotpKaydiAc("FIRMA\\Ali");
            Assert.StartsWith("otpauth://totp/", bilgi.Adres);
            Assert.Contains("issuer=Firma%20Portal", bilgi.Adres);
            Assert.NotEmpty(bilgi.YedekKodlar);
            // A pending enrollment does not trigger the second step yet.
            Assert.False(d.Sorulmali("ali"));
            // A malformed code must not complete enrollment.
            Assert.False(d.KurulumuTamamla("ali", "000000x"));
            Assert.True(d.KurulumuTamamla("ali", Kod(bilgi)));
        }

        using var yeniden = KullaniciDeposu.Ac(ayar);
        var kayit = Assert.Single(yeniden.Hepsi());
        // Completing enrollment also sets SonGiris.
        Assert.True(kayit is { Ad: "ali", Kurulu: true, SonGiris: not null });
        Assert.True(new Dogrulayici(ayar, yeniden).Sorulmali("Ali"));
    }

    [Fact]
    public void IkiAcikDepo_IkisininKaydiDaKalir()
    {
        var ayar = new Ayarlar { VeriKlasoru = Ortam.GeciciKlasor() };
        using var a = KullaniciDeposu.Ac(ayar);
        using var b = KullaniciDeposu.Ac(ayar);
        new Dogrulayici(ayar, a).TotpKaydiAc("ali");
        new Dogrulayici(ayar, b).TotpKaydiAc("veli");
        using var yeniden = KullaniciDeposu.Ac(ayar);
        // Two stores open on one folder must not overwrite each other's records; both users
        // remain.
        Assert.Equal(["ali", "veli"], yeniden.Hepsi().Select(k => k.Ad));
    }

    [Fact]
    public void Dogrula_YanlisKodReddedilir()
    {
        var (ayar, bilgi) = Kayitli();
        using var depo = KullaniciDeposu.Ac(ayar);
        // Shifting by 500000 modulo 1000000 always gives a different six-digit code, e.g. 123456
        // becomes 623456. D6 keeps leading zeros.
        var yanlis = ((int.Parse(Kod(bilgi)) + 500_000) % 1_000_000).ToString("D6");
        Assert.False(new Dogrulayici(ayar, depo).Dogrula("ali", yanlis).Gecerli);
        Assert.True(new Dogrulayici(ayar, depo).Dogrula("ali", Kod(bilgi)).Gecerli);
    }

    [Fact]
    public void YedekKod_BirKezGecer()
    {
        var (ayar, bilgi) = Kayitli();
        using (var depo = KullaniciDeposu.Ac(ayar))
            Assert.True(new Dogrulayici(ayar, depo).Dogrula("ali", bilgi.YedekKodlar[0]).Gecerli);
        using var yeniden = KullaniciDeposu.Ac(ayar);
        Assert.False(new Dogrulayici(ayar, yeniden).Dogrula("ali", bilgi.YedekKodlar[0]).Gecerli);
    }

    [Fact]
    public void MuafHesap_ve_AcilDurumAnahtari_HicSordurmaz()
    {
        var (ayar, _) = Kayitli();
        using var depo = KullaniciDeposu.Ac(ayar);
        var d = new Dogrulayici(ayar, depo);
        // Exemption matches without the domain prefix and regardless of case.
        ayar.MuafHesaplar = ["FIRMA\\ALI"];
        Assert.False(d.Sorulmali("ali"));
        ayar.MuafHesaplar = [];
        ayar.Devredisi = true;
        Assert.False(d.Sorulmali("ali"));
        ayar.Devredisi = false;

        var a = new Ayarlar { WebIkinciAdim = "zorunlu" };
        // Devredisi=1 under this registry key stops the second step even when the setting says
        // "zorunlu"; 0 brings it back.
        using (var w = new SahteWindows().Deger(@"SOFTWARE\Solrovex\EvleBex", "Devredisi", "int", "1"))
        {
            Assert.False(d.Sorulmali("ali"));
            Assert.False(a.IkinciAdimGerekli("ali", []));
            w.Deger(@"SOFTWARE\Solrovex\EvleBex", "Devredisi", "int", "0");
            Assert.True(a.IkinciAdimGerekli("ali", []));
        }
        // Once the fake registry is disposed, the second step is asked again.
        Assert.True(d.Sorulmali("ali"));
    }

    [Fact]
    public void Kisitlayici_EsiktenSonraEngeller_EngelSuresiBitinceBirakir()
    {
        var k = new GirisKisitlayici();
        var t = DateTimeOffset.Now;
        // Limits are 3 failures within 10 minutes, then a 15-minute block. Failures at 0, 11 and
        // 12 leave only two inside the window, so there is no block. Adding 13 makes three, giving
        // a block until 28: 14 minutes left at 14, released at 28.
        k.Basarisiz("203.0.113.5", 3, 10, 15, t);
        k.Basarisiz("203.0.113.5", 3, 10, 15, t.AddMinutes(11));
        k.Basarisiz("203.0.113.5", 3, 10, 15, t.AddMinutes(12));
        Assert.False(k.Engelli("203.0.113.5", t.AddMinutes(12), out _));
        k.Basarisiz("203.0.113.5", 3, 10, 15, t.AddMinutes(13));
        Assert.True(k.Engelli("203.0.113.5", t.AddMinutes(14), out var geri));
        Assert.Equal(TimeSpan.FromMinutes(14), geri);
        Assert.False(k.Engelli("203.0.113.5", t.AddMinutes(28), out _));
    }

    [Fact]
    public void YerelMi_GeriDonguVeOzelAglar()
    {
        // IPv4-mapped private addresses and fd00::/8 count as local.
        foreach (var ip in new[] { "127.0.0.1", "::1", "10.1.2.3", "172.31.0.1", "192.168.1.9", "::ffff:192.168.1.9", "fd00::5" })
            Assert.True(GirisKisitlayici.YerelMi(ip), ip);
        // 172.32 lies outside 172.16/12, and an unparsable value is not local.
        foreach (var ip in new[] { "172.32.0.1", "8.8.8.8", "2001:db8::1", "?" })
            Assert.False(GirisKisitlayici.YerelMi(ip), ip);
    }

    [Fact]
    public void WebOturumu_SuresiDolunca_ve_KapatilincaBulunmaz()
    {
        var o = new WebOturumlari(60);
        // Opened 61 minutes ago with a 60-minute lifetime, so it has already expired.
        var eski = o.Ac("ali", [], simdi: DateTimeOffset.Now.AddMinutes(-61), null, kayitBekliyor: false);
        var yeni = o.Ac("ali", ["Kullanicilar"], simdi: null, "ozet", kayitBekliyor: true);
        Assert.Null(o.Bul(eski));
        Assert.True(o.Bul(yeni) is { KayitBekliyor: true, ParolaOzeti: "ozet" });
        // KaydiTamamla clears the pending flag; Kapat removes the session entirely.
        o.KaydiTamamla(yeni);
        Assert.False(o.Bul(yeni)!.KayitBekliyor);
        o.Kapat(yeni);
        Assert.Null(o.Bul(yeni));
    }
}
