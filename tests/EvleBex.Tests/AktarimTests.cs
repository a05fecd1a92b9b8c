using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;

namespace EvleBex.Tests;

public class AktarimTests
{
    [Fact]
    public void Yedek_Incele_GeriYukle_KullanicilarVeAyarlarGeriGelir_YanlisParolaReddedilir()
    {
        var (ayar, bilgi) = IkinciAdimTests.Kayitli();
        ayar.WebPort = 9443;
        byte[] yedek;
        using (var depo = KullaniciDeposu.Ac(ayar))
            yedek = Aktarim.DisaAktar(ayar, depo, "parola123", Aktarim.Kapsam.Tumu);

        Assert.ThrowsAny<Exception>(() => Aktarim.Incele(yedek, "parola124"));
        // Flipping one bit 40 bytes from the end must make Incele throw; flipping it back restores
        // a valid backup.
        yedek[^40] ^= 1;
        Assert.ThrowsAny<Exception>(() => Aktarim.Incele(yedek, "parola123"));
        yedek[^40] ^= 1;
        Assert.Equal(Aktarim.Kapsam.Tumu, Aktarim.Incele(yedek, "parola123").Kapsam);

        var hedef = new Ayarlar { VeriKlasoru = Ortam.GeciciKlasor() };
        var ayarYolu = Path.Combine(hedef.VeriKlasoru, "ayarlar.json");
        using var yeni = KullaniciDeposu.Ac(hedef);
        // IceAktar reports one restored user.
        Assert.Equal(1, Aktarim.IceAktar(yedek, hedef, yeni, "parola123", ayarYolu, Aktarim.Kapsam.Tumu).Kullanici);

        var geri = Ayarlar.Oku(ayarYolu);
        Assert.Equal(9443, geri.WebPort);
        // The restored settings keep the target's data folder, not the source's.
        Assert.Equal(hedef.VeriKlasoru, geri.VeriKlasoru);
        using var acik = KullaniciDeposu.Ac(geri);
        Assert.True(new Dogrulayici(geri, acik).Sorulmali("ali"));
        // The TOTP secret survives the round trip, so a code from the original enrollment still
        // verifies.
        Assert.True(new Dogrulayici(geri, acik).Dogrula("ali", IkinciAdimTests.Kod(bilgi)).Gecerli);
    }
}
