using System.Text.Json;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Depo;

/// <summary>
/// Kullanıcıların ikinci adım kayıtları: veri klasöründe tek dosya (<c>kullanicilar.json</c>).
/// Klasörün erişim izinleri kurulumdan gelir. Her değişiklik dosyaya hemen yazılır.
/// </summary>
public sealed class KullaniciDeposu : IDisposable
{
    internal const string DosyaAdi = "kullanicilar.json";
    private static readonly JsonSerializerOptions Secenekler = new() { WriteIndented = true };
    private static readonly object Kilit = new();
    private readonly string _yol;
    private readonly Dictionary<string, Kullanici> _kayitlar;

    private KullaniciDeposu(string yol, Dictionary<string, Kullanici> kayitlar)
    {
        _yol = yol;
        _kayitlar = kayitlar;
    }

    /// <summary>Ayarların veri klasöründeki depoyu açar; dosya yoksa boş başlar.</summary>
    public static KullaniciDeposu Ac(Ayarlar ayar)
    {
        var yol = Path.Combine(ayar.VeriKlasoru, DosyaAdi);
        return new KullaniciDeposu(yol, Oku(yol));
    }

    private static Dictionary<string, Kullanici> Oku(string yol)
    {
        var liste = File.Exists(yol)
            ? JsonSerializer.Deserialize<List<Kullanici>>(File.ReadAllText(yol), Secenekler) ?? []
            : [];
        return liste.ToDictionary(k => Anahtar(k.Ad));
    }

    /// <summary>Bütün kayıtlar, ada göre sıralı.</summary>
    public IEnumerable<Kullanici> Hepsi() => _kayitlar.Values.OrderBy(k => k.Ad, StringComparer.Ordinal).ToList();

    /// <summary>Kaydı siler; varsa true.</summary>
    public bool Sil(string ad)
    {
        _kayitlar.Remove(Anahtar(ad));
        return Degistir(k => k.Remove(Anahtar(ad)));
    }

    internal Kullanici? Bul(string ad) => _kayitlar.TryGetValue(Anahtar(ad), out var k) ? k : null;

    /// <summary>Kaydı ekler ya da yenisiyle değiştirir ve dosyayı yazar.</summary>
    internal void Yaz(Kullanici kayit)
    {
        kayit.Ad = Anahtar(kayit.Ad);
        _kayitlar[kayit.Ad] = kayit;
        Degistir(k => { k[kayit.Ad] = kayit; return true; });
    }

    /// <summary>
    /// Dosyayı süreç genelindeki kilit altında yeniden okur, yalnız bu değişikliği uygular ve yazar;
    /// böylece aynı anda açık iki depo birbirinin kayıtlarını silmez. Değişiklik yoksa yazmaz.
    /// </summary>
    private bool Degistir(Func<Dictionary<string, Kullanici>, bool> degisiklik)
    {
        lock (Kilit)
        {
            var kayitlar = Oku(_yol);
            if (!degisiklik(kayitlar)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
            var gecici = _yol + ".yeni";
            File.WriteAllText(gecici, JsonSerializer.Serialize(kayitlar.Values.OrderBy(k => k.Ad, StringComparer.Ordinal), Secenekler));
            if (File.Exists(_yol)) File.Replace(gecici, _yol, null);
            else File.Move(gecici, _yol);
            return true;
        }
    }

    private static string Anahtar(string ad) => Kurtarma.Sadelestir(ad);

    public void Dispose()
    {
    }
}
