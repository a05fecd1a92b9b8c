namespace EvleBex.Core.Lisans;

/// <summary>Deneme bildirimlerinin olay adları.</summary>
public static class DenemeOlay
{
    /// <summary>
    /// Olay adını tek biçime getirir: küçük harf, yalnız İngilizce harf, rakam, '-' ve '_', en çok 32
    /// karakter; boş kalırsa "durum".
    /// </summary>
    public static string Duzelt(string olay)
    {
        var sade = new string((olay ?? "").Trim().ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_').Take(32).ToArray());
        return sade.Length == 0 ? "durum" : sade;
    }
}
