using Microsoft.Win32;

namespace EvleBex.Core.Ayar;

/// <summary>Kimlik adlarının sadeleştirilmesi ve kayıt defterindeki acil durum anahtarı.</summary>
public static class Kurtarma
{
    /// <summary>
    /// Kişiyi tek biçimde adlandırır: etki alanı öneki atılır ve küçük harfe çevrilir, böylece
    /// "FIRMA\ahmet" ile "Ahmet" aynı kişidir.
    /// </summary>
    public static string Sadelestir(string ad)
    {
        ad = (ad ?? "").Trim();
        var i = ad.LastIndexOf('\\');
        if (i >= 0) ad = ad.Substring(i + 1);
        var at = ad.IndexOf('@');
        if (at > 0) ad = ad.Substring(0, at);
        return ad.ToLowerInvariant();
    }

    /// <summary>İki ad, sadeleştirilince aynı kişi ya da grup mu?</summary>
    public static bool AyniKisi(string a, string b) => Sadelestir(a) == Sadelestir(b);

    /// <summary>HKLM\SOFTWARE\SolroVex\EvleBex altında Devredisi sıfırdan farklıysa true.</summary>
    public static bool KayitDefterindenKapatilmis()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolroVex\EvleBex");
            var deger = k?.GetValue("Devredisi");
            return deger != null && Convert.ToInt64(deger) != 0;
        }
        catch (Exception) { return false; }
    }
}
