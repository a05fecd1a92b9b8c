namespace EvleBex.Core.Web;

/// <summary>
/// Yayınlanan bir program: Windows'un RemoteApp listesindeki bir kayıt. <see cref="Takma"/> kayıt
/// defterindeki anahtarın adıdır ve bağlantı dosyalarında geçer.
/// </summary>
/// <param name="Argumanlar">Programa her açılışta verilen komut satırı (RequiredCommandLine); boş olabilir.</param>
/// <param name="SimgeSirasi">Programın dosyasındaki simgenin sırası (IconIndex).</param>
/// <param name="Gorunur">Portalda görünür mü (ShowInTSWA); gizlemek silmek değildir.</param>
public sealed record Uygulama(string Takma, string GorunenAd, string Yol, string Argumanlar, int SimgeSirasi, bool Gorunur)
{
    /// <summary>Takma ad yalnız ASCII harf, rakam, nokta, tire ve alt çizgiden oluşur (en çok 64 karakter).</summary>
    public static bool TakmaGecerli(string takma) =>
        !string.IsNullOrEmpty(takma) && takma.Length <= 64
        && takma.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '.' or '-' or '_');
}
