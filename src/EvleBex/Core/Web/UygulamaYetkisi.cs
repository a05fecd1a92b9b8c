using EvleBex.Core.Ayar;

namespace EvleBex.Core.Web;

/// <summary>Bir uygulamayı kimlerin görebileceği: kural yoksa ya da boşsa herkes.</summary>
public static class UygulamaYetkisi
{
    /// <summary>
    /// Kişi adı ya da gruplarından biri listede mi? Büyük/küçük harf ve etki alanı öneki
    /// ("FIRMA\ali") gözetilmez.
    /// </summary>
    public static bool Var(string[]? izinliler, string kullanici, IReadOnlyList<string> gruplar)
    {
        var liste = (izinliler ?? []).Where(i => !string.IsNullOrWhiteSpace(i)).Select(Kurtarma.Sadelestir).ToList();
        if (liste.Count == 0) return true;
        return new[] { kullanici }.Concat(gruplar ?? []).Any(a => liste.Contains(Kurtarma.Sadelestir(a)));
    }
}
