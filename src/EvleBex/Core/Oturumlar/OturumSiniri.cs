using EvleBex.Core.Ayar;

namespace EvleBex.Core.Oturumlar;

/// <summary>Bir kişinin aynı anda açık tutabileceği oturum sayısını uygular.</summary>
public static class OturumSiniri
{
    /// <summary>
    /// Sınırı aşan her kişinin en eski oturumlarını kapatır (muaf hesaplara dokunulmaz).
    /// Liste verilmezse sunucunun oturumları okunur.
    /// </summary>
    public static void Uygula(int azami, IEnumerable<string> muaf, IReadOnlyList<OturumBilgisi>? oturumlar,
        Action<string> gunluk)
    {
        if (azami <= 0) return;
        var muaflar = new HashSet<string>(muaf.Select(Kurtarma.Sadelestir));
        foreach (var kisi in (oturumlar ?? OturumServisi.Listele())
                     .GroupBy(o => Kurtarma.Sadelestir(o.Kullanici))
                     .Where(g => g.Count() > azami && !muaflar.Contains(g.Key)))
        {
            foreach (var o in kisi.OrderBy(o => o.Giris ?? DateTimeOffset.MinValue).Take(kisi.Count() - azami))
                gunluk(OturumServisi.Kapat(o.Kimlik)
                    ? $"Oturum siniri: {kisi.Key} icin en eski oturum #{o.Kimlik} kapatildi (en cok {azami})."
                    : $"Oturum siniri: {kisi.Key} oturumu #{o.Kimlik} kapatilamadi.");
        }
    }
}
