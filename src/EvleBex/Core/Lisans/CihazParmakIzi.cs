using System.Security.Cryptography;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Kurulumun kalıcı kimliği: veri klasöründeki <c>cihaz.kimlik</c> dosyası ilk istekte rastgele
/// doldurulur, sonra hep okunur. İz, dosyanın içeriğinin SHA-256 özetidir; dosya değişmedikçe aynıdır.
/// </summary>
public static class CihazParmakIzi
{
    public static string Uret(string dosyaYolu)
    {
        if (!File.Exists(dosyaYolu))
        {
            var klasor = Path.GetDirectoryName(Path.GetFullPath(dosyaYolu));
            if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
            var tohum = new byte[32];
            using (var rastgele = RandomNumberGenerator.Create()) rastgele.GetBytes(tohum);
            File.WriteAllText(dosyaYolu, Convert.ToBase64String(tohum));
        }
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(dosyaYolu))).Replace("-", "");
    }

    /// <summary>Ayarların veri klasöründeki kurulumun kısa kimliği (lisans ve bildirimlerde gönderilir).</summary>
    internal static string KurulumKimligi(Ayarlar ayar) =>
        KisaKimlik.Uret(Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik")));
}
