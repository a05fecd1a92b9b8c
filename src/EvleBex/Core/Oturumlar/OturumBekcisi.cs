using EvleBex.Core.Ayar;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Boşta/kopuk bekçisi: ayarda verilen dakikadan uzun süredir boşta (girdi yok) ya da kopuk
/// duran oturumları kapatır; 0 o denetimi kapatır. Etkin görünen oturumun boşta süresi son
/// girdiden sayılır.
/// </summary>
public sealed class OturumBekcisi
{
    private Ayarlar ayar;
    private readonly Action<string> gunluk;

    public OturumBekcisi(Ayarlar ayar, Action<string> gunluk)
    {
        this.ayar = ayar;
        this.gunluk = gunluk;
    }

    /// <summary>Yeni ayarları bir sonraki denetimden başlayarak kullanır.</summary>
    public void AyarYenile(Ayarlar yeni) => ayar = yeni;

    /// <summary>Bir tur: süresi dolan oturumları kapatır ve günlüğe yazar.</summary>
    public void Denetle()
    {
        int bosta = ayar.OturumBostaDakika, kopuk = ayar.OturumKopukDakika;
        if (bosta <= 0 && kopuk <= 0) return;
        DateTimeOffset simdi = DateTimeOffset.Now;
        foreach (OturumBilgisi o in OturumServisi.Listele())
        {
            string? neden = o.Kopuk
                ? kopuk > 0 && o.KopmaZamani <= simdi.AddMinutes(-kopuk) ? $"{kopuk} dakikadan uzun suredir kopuk" : null
                : bosta > 0 && o.SonGirdi <= simdi.AddMinutes(-bosta) ? $"{bosta} dakikadan uzun suredir bosta" : null;
            if (neden == null) continue;
            gunluk($"Oturum bekcisi: #{o.Kimlik} ({o.Kullanici}) {neden}, " +
                   (OturumServisi.Kapat(o.Kimlik) ? "kapatildi." : "kapatilamadi."));
        }
    }
}
