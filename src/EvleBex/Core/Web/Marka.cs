using System.Text;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Web;

/// <summary>Portalın logosu: sayfanın içine gömülür, portal dış kaynaktan hiçbir şey çekmez.</summary>
public static class Marka
{
    private const int EnCok = 512 * 1024;

    /// <summary>Ayardaki logo "data:" adresi olarak; logo yoksa ya da kullanılamıyorsa null.</summary>
    public static string? Logo(Ayarlar ayar)
    {
        var dosya = (ayar.WebLogo ?? "").Trim();
        return dosya.Length > 0 && Oku(dosya, out var bayt) == null
            ? "data:" + Tur(bayt!) + ";base64," + Convert.ToBase64String(bayt!)
            : null;
    }

    /// <summary>Dosya logo olarak kullanılabiliyorsa null, yoksa nedeni.</summary>
    public static string? Sorun(string dosya) => Oku(dosya, out _);

    /// <summary>Dosyayı okur; kullanılamıyorsa nedeni döner ve <paramref name="bayt"/> null kalır.</summary>
    private static string? Oku(string dosya, out byte[]? bayt)
    {
        bayt = null;
        try
        {
            if (string.IsNullOrWhiteSpace(dosya) || !File.Exists(dosya)) return "Logo dosyası bulunamadı.";
            if (new FileInfo(dosya).Length > EnCok) return "Logo en çok 512 KB olabilir.";
            bayt = File.ReadAllBytes(dosya);
            return Tur(bayt) == null ? "Logo PNG, JPG, GIF, WEBP ya da SVG olmalı." : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "Logo dosyası okunamadı.";
        }
    }

    /// <summary>İçeriğin ilk baytlarından resim türü; tanınmazsa null.</summary>
    private static string? Tur(byte[] b)
    {
        bool Bas(int yer, string imza) => b.Length >= yer + imza.Length && Encoding.ASCII.GetString(b, yer, imza.Length) == imza;
        if (b.Length > 3 && b[0] == 0x89 && Bas(1, "PNG")) return "image/png";
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (Bas(0, "GIF8")) return "image/gif";
        if (Bas(0, "RIFF") && Bas(8, "WEBP")) return "image/webp";
        var metin = Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 4096));
        return metin.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<") && metin.Contains("<svg") ? "image/svg+xml" : null;
    }
}
