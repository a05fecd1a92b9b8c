using System.Text.Json;

namespace EvleBex.Core.Guncelleme;

/// <summary>
/// Güncelleme sunucusunun duyurusu:
/// <c>{ "surum": "1.2.0", "adres": "guncelleme.zip", "sha256": "...", "notlar": "..." }</c>;
/// göreli paket adresi duyurunun adresine göre çözülür.
/// </summary>
public sealed class GuncellemeDuyurusu
{
    public string Surum { get; private set; } = "";
    public string? Notlar { get; private set; }
    public Uri? Adres { get; private set; }
    public string Sha256 { get; private set; } = "";

    /// <summary>Sürüm okunabiliyor, paket adresi ve 64 haneli SHA-256 özeti var.</summary>
    public bool Gecerli => Surumu(Surum) != null && Adres != null
        && Sha256.Length == 64 && Sha256.All(Uri.IsHexDigit);

    /// <summary>Duyurulan sürüm verilen sürümden yeni mi?</summary>
    public bool DahaYeni(string surum) => Surumu(Surum) is { } yeni && Surumu(surum) is { } eski && yeni > eski;

    internal static GuncellemeDuyurusu Oku(string json, Uri duyuruAdresi)
    {
        using var belge = JsonDocument.Parse(json);
        string? Al(string ad) => belge.RootElement.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
        return new GuncellemeDuyurusu
        {
            Surum = Al("surum") ?? "",
            Notlar = Al("notlar"),
            Adres = Al("adres") is { Length: > 0 } yol && Uri.TryCreate(duyuruAdresi, yol, out var a) ? a : null,
            Sha256 = (Al("sha256") ?? "").Trim().ToLowerInvariant(),
        };
    }

    // Missing parts become 0, so "1.2" and "1.2.0.0" compare equal.
    private static Version? Surumu(string metin) => Version.TryParse(metin?.Trim(), out var v)
        ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
}
