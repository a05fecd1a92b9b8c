using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;

namespace EvleBex.Tests;

public class LisansTests
{
    private static Ayarlar Ayar() => new()
    {
        VeriKlasoru = Ortam.GeciciKlasor(),
        LisansAnahtar = "TSG-1111-2222",
        LisansAdresi = Sunucu.HttpAdres + "/api/eldatia/dogrula",
        BildirimAdresi = Sunucu.HttpAdres + "/api/eldatia/deneme",
    };

    [Fact]
    public void Deneme_IlkCalismadanSayilir_KalanGunVeDoldu()
    {
        var ayar = Ayar();
        // The trial is counted from this first-run moment and lasts 14 days.
        var ilk = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        Assert.Equal(14, Deneme.Kur(ayar).Durum(ilk).KalanGun);

        // After 3.5 days, 10.5 days are left, which shows as 11, so part days round up.
        var sonra = Deneme.Kur(ayar).Durum(ilk.AddDays(3.5));
        Assert.Equal(11, sonra.KalanGun);
        Assert.Contains("11 gun kaldi", sonra.Mesaj);

        // At exactly 14 days the trial counts as over, yet the message says the portal stays open.
        var bitti = Deneme.Kur(ayar).Durum(ilk.AddDays(14));
        Assert.True(bitti.Doldu);
        Assert.Contains("portal acik kalir", bitti.Mesaj);
    }

    [Fact]
    public void KurulumKimligi_AyniDosyadaSabit_BaskaDosyadaFarkli()
    {
        var yol = Path.Combine(Ortam.GeciciKlasor(), "cihaz.kimlik");
        var kimlik = KisaKimlik.Uret(CihazParmakIzi.Uret(yol));

        Assert.Matches("^[2-9A-HJ-NP-Z]{4}(-[2-9A-HJ-NP-Z]{4}){3}$", kimlik);
        Assert.Equal(kimlik, KisaKimlik.Uret(CihazParmakIzi.Uret(yol)));
        // A new temporary folder has no identity file yet, so a different identity is made.
        Assert.NotEqual(kimlik, KisaKimlik.Uret(CihazParmakIzi.Uret(Path.Combine(Ortam.GeciciKlasor(), "cihaz.kimlik"))));
    }

    [Fact]
    public async Task Dogrula_SunucuYok_Calisamaz()
    {
        var ayar = Ayar();
        // Nothing is expected to answer on this loopback port, so the check must report it
        // unreachable and leave Cevap null.
        ayar.LisansAdresi = "http://127.0.0.1:9/api/eldatia/dogrula";
        using var depo = KullaniciDeposu.Ac(ayar);
        var sonuc = await LisansYonetici.Kur(ayar, depo).DogrulaAsync(true);

        Assert.False(sonuc.Calisabilir);
        Assert.Null(sonuc.Cevap);
        Assert.Contains("ulasilamadi", sonuc.Not);
    }

    [Fact]
    public async Task Bildir_AliciKaydeder_AliciYoksaGonderilmedi()
    {
        var ayar = Ayar();
        using var bildirici = DenemeBildirici.Kur(ayar);
        // Duzelt trims and lowercases " Kurulum "; the recorded line carries "kurulum".
        Assert.True(await bildirici.BildirAsync(ayar, null, DateTimeOffset.Now, DenemeOlay.Duzelt(" Kurulum "), default));

        var kimlik = KisaKimlik.Uret(CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik")));
        var satir = File.ReadLines(Path.Combine(Sunucu.Klasor, "deneme-bildirimleri.txt")).Last(s => s.Contains(kimlik));
        Assert.Contains("\"olay\":\"kurulum\"", satir);
        Assert.Contains("\"kalan_gun\":14", satir);

        ayar.BildirimAdresi = "http://127.0.0.1:9/api/eldatia/deneme";
        Assert.False(await bildirici.BildirAsync(ayar, null, DateTimeOffset.Now, "durum", default));
    }
}
