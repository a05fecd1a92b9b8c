using Microsoft.Win32;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Web;

/// <summary>
/// Sekme başına indirme kapısı: kullanıcının bu sunucudaki Masaüstü, Belgeler ve İndirilenler
/// klasörlerine uygulama açıldıktan SONRA yazılan dosyaları, her birini bir kez ve yalnız o
/// sekmeye, tahmin edilemez bir anahtarla sunar.
/// </summary>
public sealed class DosyaKapisi
{
    private sealed class Sekme
    {
        public string Kullanici = "";
        public IReadOnlyList<string> Klasorler = [];
        public DateTimeOffset Acilis;
        public bool Soruldu;
        public HashSet<string> Verilenler = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Anahtarlar = [];
    }

    private readonly Dictionary<string, Sekme> _sekmeler = [];
    private readonly object _kilit = new();

    /// <summary>
    /// Kullanıcının profilindeki var olan Masaüstü, Belgeler ve İndirilenler klasörleri. Profiller
    /// klasörü Windows'un kayıt defterine yazdığı yerdir (ProfileList\ProfilesDirectory).
    /// </summary>
    public static IReadOnlyList<string> Klasorler(string kullanici)
    {
        string? profiller = Profiller();
        if (profiller == null) return [];
        string profil = Path.Combine(profiller, Kurtarma.Sadelestir(kullanici));
        return new[] { "Desktop", "Documents", "Downloads" }
            .Select(k => Path.Combine(profil, k))
            .Where(Directory.Exists)
            .ToList();
    }

    /// <summary>Sekme için izlemeyi başlatır; izlenecek bir yer (ya da profiller klasörü) yoksa false.</summary>
    public bool Ac(string sekme, string kullanici, IReadOnlyList<string> klasorler, DateTimeOffset simdi)
    {
        lock (_kilit)
            _sekmeler[sekme] = new Sekme { Kullanici = Kurtarma.Sadelestir(kullanici), Klasorler = klasorler, Acilis = simdi };
        return klasorler.Count > 0 || Profiller() != null;
    }

    /// <summary>Sekmenin ilk sorusunda true (yalnız bir kez).</summary>
    public bool IlkSoru(string jeton)
    {
        lock (_kilit)
        {
            if (!_sekmeler.TryGetValue(jeton, out Sekme? s) || s.Soruldu) return false;
            return s.Soruldu = true;
        }
    }

    /// <summary>
    /// Sekme açıldıktan sonra yazılmış, henüz sunulmamış ve son iki saniyede değişmemiş
    /// (yazımı bitmiş) ilk dosya: (anahtar, dosya adı); yoksa null. Gizli/sistem dosyaları ve
    /// Office'in "~$" kilit dosyaları sunulmaz.
    /// </summary>
    public (string, string)? Siradaki(string jeton, string kullanici, DateTimeOffset simdi)
    {
        lock (_kilit)
        {
            if (!_sekmeler.TryGetValue(jeton, out Sekme? s) || s.Kullanici != Kurtarma.Sadelestir(kullanici)) return null;
            // The profile is created at the first logon, so the folders may be missing until then.
            if (s.Klasorler.Count == 0) s.Klasorler = Klasorler(s.Kullanici);
            FileInfo? dosya = s.Klasorler
                .Where(Directory.Exists)
                .SelectMany(k => new DirectoryInfo(k).EnumerateFiles())
                .Where(f => f.LastWriteTimeUtc > s.Acilis.UtcDateTime
                            && f.LastWriteTimeUtc <= simdi.UtcDateTime.AddSeconds(-2)
                            && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0
                            && !f.Name.StartsWith("~$")
                            && !s.Verilenler.Contains(f.FullName))
                .OrderBy(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (dosya == null) return null;
            string anahtar = Guid.NewGuid().ToString("N");
            s.Verilenler.Add(dosya.FullName);
            s.Anahtarlar[anahtar] = dosya.FullName;
            return (anahtar, dosya.Name);
        }
    }

    /// <summary>Anahtarın dosya yolu; yalnız anahtarı alan sekme ve kullanıcı için, yoksa null.</summary>
    public string? Yol(string jeton, string kullanici, string anahtar)
    {
        lock (_kilit)
            return _sekmeler.TryGetValue(jeton, out Sekme? s) && s.Kullanici == Kurtarma.Sadelestir(kullanici)
                   && s.Anahtarlar.TryGetValue(anahtar, out string? yol)
                ? yol
                : null;
    }

    /// <summary>Sekme kapandı: indirme hakları biter.</summary>
    public void Kapat(string jeton)
    {
        lock (_kilit)
            _sekmeler.Remove(jeton);
    }

    private static string? Profiller()
    {
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        return k?.GetValue("ProfilesDirectory") is string { Length: > 0 } yol
            ? Environment.ExpandEnvironmentVariables(yol)
            : null;
    }
}
