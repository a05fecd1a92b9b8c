namespace EvleBex.Core;

/// <summary>
/// Çalışan ürünün kimliği: kodu, görünen adı ve Windows servis adı. Her programın
/// <c>Main</c>'i ilk iş olarak <see cref="Bildir"/> ile kendini tanıtır.
/// </summary>
public static class Urun
{
    /// <summary>Ürün kodu (lisans ve bildirimlerde gönderilen, örneğin "eldatia").</summary>
    public static string Kod { get; private set; } = "eldatia";

    /// <summary>Görünen ad, örneğin "EvleBex Web".</summary>
    public static string Ad { get; private set; } = "EvleBex Web";

    /// <summary>Windows servis adı, örneğin "EldaTia".</summary>
    public static string ServisAdi { get; private set; } = "EldaTia";

    public static void Bildir(string kod, string ad, string servisAdi)
    {
        Kod = kod;
        Ad = ad;
        ServisAdi = servisAdi;
    }
}
