namespace EvleBex.Core.Web;

/// <summary>RD web geçidinin (Myrtille) iki Windows servisi; ikisi de gerekir.</summary>
public static class GecitServisi
{
    private static readonly string[] Servisler = ["Myrtille.Services", "Myrtille.Admin.Services"];

    /// <summary>İki servis de kurulu mu?</summary>
    public static bool Kurulu => Servisler.All(s => Sorgula(s).Kod == 0);

    /// <summary>İki servis de çalışıyor mu? Hata fırlatmaz.</summary>
    public static bool Calisiyor => Servisler.All(Calisan);

    /// <summary>Durmuş olanları başlatır; sonucu yalnız günlüğe yazar.</summary>
    public static void Baslat(Action<string> gunluk)
    {
        foreach (var ad in Servisler.Where(s => !Calisan(s)))
        {
            var (kod, cikti) = Komut.Calistir("sc.exe", $"start \"{ad}\"");
            gunluk(kod == 0 ? $"Gecit servisi baslatildi: {ad}" : $"Gecit servisi baslatilamadi: {ad} ({kod}) {Komut.IlkSatir(cikti)}");
        }
    }

    private static bool Calisan(string ad)
    {
        var (kod, cikti) = Sorgula(ad);
        return kod == 0 && cikti.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static (int Kod, string Cikti) Sorgula(string ad) => Komut.Calistir("sc.exe", $"query \"{ad}\"");
}
