using System.Security.Cryptography;
using System.Text;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using OtpNet;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// İkinci adım: TOTP kaydının açılması ve tamamlanması, kodların (yedek kodlar dahil) doğrulanması.
/// </summary>
public sealed class Dogrulayici
{
    private const int YedekSayisi = 8;
    private readonly Ayarlar ayar;
    private readonly KullaniciDeposu depo;

    public Dogrulayici(Ayarlar ayar, KullaniciDeposu depo)
    {
        this.ayar = ayar;
        this.depo = depo;
    }

    /// <summary>Kodun sonucu.</summary>
    public sealed record Sonuc(bool Gecerli);

    /// <summary>
    /// Kullanıcıdan kod istenmeli mi: kurulumu tamamlanmış, kapatılmamış bir kaydı varsa evet. Muaf
    /// hesaplara ve acil durum anahtarı açıkken hiç sorulmaz.
    /// </summary>
    public bool Sorulmali(string kullanici)
    {
        if (ayar.Devredisi || ayar.Muaf(kullanici) || Kurtarma.KayitDefterindenKapatilmis()) return false;
        return depo.Bul(kullanici) is { Kurulu: true, DevreDisi: false };
    }

    /// <summary>
    /// Yeni gizli anahtar ve yedek kodlarla bekleyen bir kayıt yazar; ilk doğru kod
    /// <see cref="KurulumuTamamla"/> ile kaydı hazır yapar.
    /// </summary>
    public KurulumBilgisi TotpKaydiAc(string kullanici)
    {
        var gizli = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)).TrimEnd('=');
        var yedekler = Enumerable.Range(0, YedekSayisi).Select(_ => YedekKodUret()).ToList();
        depo.Yaz(new Kullanici
        {
            Ad = kullanici,
            Yontem = DogrulamaYontemi.Totp,
            Gizli = gizli,
            YedekOzetleri = yedekler.Select(Ozet).ToList(),
        });
        var adres = new OtpUri(OtpType.Totp, gizli, Kurtarma.Sadelestir(kullanici), ayar.Yayinci).ToString();
        var okunakli = string.Join(" ", Enumerable.Range(0, (gizli.Length + 3) / 4)
            .Select(i => gizli.Substring(i * 4, Math.Min(4, gizli.Length - i * 4))));
        return new KurulumBilgisi(adres, okunakli, yedekler);
    }

    /// <summary>Bekleyen kaydı ilk doğru TOTP koduyla hazır yapar.</summary>
    public bool KurulumuTamamla(string kullanici, string kod)
    {
        var kayit = depo.Bul(kullanici);
        if (kayit is null || kayit.Gizli.Length == 0 || !TotpTutar(kayit, kod)) return false;
        kayit.Kurulu = true;
        kayit.SonGiris = DateTimeOffset.Now;
        depo.Yaz(kayit);
        return true;
    }

    /// <summary>
    /// TOTP kodu (±1 adım) ya da kullanılmamış bir yedek kod; yedek kod kullanılınca silinir. Doğru
    /// kodda son giriş zamanı yazılır.
    /// </summary>
    public Sonuc Dogrula(string kullanici, string kod)
    {
        var kayit = depo.Bul(kullanici);
        if (kayit is not { Kurulu: true, DevreDisi: false }) return new Sonuc(false);
        var gecerli = TotpTutar(kayit, kod) || kayit.YedekOzetleri.Remove(Ozet(kod));
        if (gecerli)
        {
            kayit.SonGiris = DateTimeOffset.Now;
            depo.Yaz(kayit);
        }
        return new Sonuc(gecerli);
    }

    private static bool TotpTutar(Kullanici kayit, string kod)
    {
        kod = Sade(kod);
        return kod.Length == 6 && new Totp(Base32Encoding.ToBytes(kayit.Gizli))
            .VerifyTotp(kod, out _, VerificationWindow.RfcSpecifiedNetworkDelay);
    }

    /// <summary>"1234-5678" biçiminde rastgele yedek kod.</summary>
    private static string YedekKodUret()
    {
        var sayi = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
        return sayi.Substring(0, 4) + "-" + sayi.Substring(4);
    }

    private static string Sade(string kod) => new(kod.Where(char.IsDigit).ToArray());

    private static string Ozet(string kod) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Sade(kod))));
}
