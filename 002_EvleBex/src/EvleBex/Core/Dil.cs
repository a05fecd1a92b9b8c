using System.Globalization;

namespace EvleBex.Core;

/// <summary>
/// Çeviri: kaynak metinler Türkçedir; İngilizce karşılıkları buradaki tablolardadır. Tabloda
/// olmayan metin olduğu gibi döner. Portal her istekte dili tarayıcıdan seçer
/// (<see cref="Cevir"/>), konsol bir kez <see cref="Ayarla"/> ile seçer (<see cref="Al"/>).
/// </summary>
public static partial class Dil
{
    private static string _konsolDili = "tr";

    /// <summary>Metni verilen dile ("tr" ya da "en") çevirir.</summary>
    public static string Cevir(string dil, string metin)
    {
        if (dil != "en" || metin == null) return metin!;
        return PortalMetinleri.TryGetValue(metin, out var en) || KonsolMetinleri.TryGetValue(metin, out en) ? en : metin;
    }

    /// <summary>
    /// Accept-Language başlığından portalın dilini seçer: "tr" ya da "en". Tarayıcı desteklenmeyen
    /// bir dil isterse ayarlardaki seçim kullanılır; o da "otomatik" ise Windows'un dili.
    /// </summary>
    public static string Tarayicidan(string acceptLanguage, string yedekDilKodu)
    {
        var istenen = (acceptLanguage ?? "").Split(',')
            .Select(parca => parca.Split(';'))
            .Select(p => (dil: p[0].Trim().ToLowerInvariant(), q: Agirlik(p)))
            .Where(x => x.q > 0)
            .OrderByDescending(x => x.q);
        foreach (var (dil, _) in istenen)
        {
            if (dil == "tr" || dil.StartsWith("tr-")) return "tr";
            if (dil == "en" || dil.StartsWith("en-")) return "en";
        }
        return Secilen(yedekDilKodu);
    }

    /// <summary>Konsolun dilini bu süreç için ayarlar ("tr", "en" ya da "otomatik").</summary>
    public static void Ayarla(string dilKodu) => _konsolDili = Secilen(dilKodu);

    /// <summary>Konsol metnini konsolun diline çevirir; değişken varsa biçimler.</summary>
    public static string Al(string metin, params object?[] args)
    {
        var ceviri = Cevir(_konsolDili, metin);
        return args is { Length: > 0 } ? string.Format(ceviri, args) : ceviri;
    }

    /// <summary>"tr" ya da "en"; "otomatik" ve tanınmayan değerler Windows arayüz diline göre seçilir.</summary>
    private static string Secilen(string? dilKodu) => (dilKodu ?? "").Trim().ToLowerInvariant() switch
    {
        "tr" => "tr",
        "en" => "en",
        _ => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en",
    };

    private static double Agirlik(string[] parcalar)
    {
        foreach (var p in parcalar.Skip(1))
        {
            var s = p.Trim();
            if (s.StartsWith("q=") && double.TryParse(s.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var q))
                return q;
        }
        return 1;
    }

    /// <summary>Portalın (Sayfa ve WebPortali) metinleri.</summary>
    private static readonly Dictionary<string, string> PortalMetinleri = new()
    {
        ["Giriş"] = "Sign in",
    };
}
