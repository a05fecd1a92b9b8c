// STAND-IN (off Windows only): the Windows registry for EvleBex.Core on .NET, where the real
// Microsoft.Win32.Registry throws PlatformNotSupportedException. It reads and writes Mono's own
// registry folder (MONO_REGISTRY_PATH, else /etc/mono/registry: LocalMachine/<lower-case key
// path>/values.xml), so the installer (Mono's registry), the console and the service see one
// registry. Only the members that EvleBex.Core calls are here.
using System.Xml.Linq;

namespace Microsoft.Win32;

internal enum RegistryValueKind { String = 1, DWord = 4 }

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(
        Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") is { Length: > 0 } kok ? kok : "/etc/mono/registry",
        "LocalMachine"), true);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _klasor;
    private readonly bool _yazilabilir;

    internal RegistryKey(string klasor, bool yazilabilir)
    {
        _klasor = klasor;
        _yazilabilir = yazilabilir;
    }

    private string Alt(string ad) => Path.Combine(_klasor,
        Path.Combine(ad.ToLowerInvariant().Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)));

    private string Dosya => Path.Combine(_klasor, "values.xml");

    public RegistryKey? OpenSubKey(string ad, bool yazilabilir = false) =>
        Directory.Exists(Alt(ad)) ? new RegistryKey(Alt(ad), yazilabilir) : null;

    public RegistryKey CreateSubKey(string ad)
    {
        // Unlike the real CreateSubKey, which throws UnauthorizedAccessException on a key not
        // opened writable, this creates the folder whatever _yazilabilir holds.
        Directory.CreateDirectory(Alt(ad));
        return new RegistryKey(Alt(ad), true);
    }

    public void DeleteSubKeyTree(string ad, bool throwOnMissingSubKey = true)
    {
        if (Directory.Exists(Alt(ad))) Directory.Delete(Alt(ad), true);
        else if (throwOnMissingSubKey) throw new ArgumentException("Anahtar yok: " + ad);
    }

    /// <summary>
    /// Names are folder names, so every key made through Alt comes back lower-case, where Windows
    /// returns a key name in the case it was created with.
    /// </summary>
    public string[] GetSubKeyNames() => Directory.Exists(_klasor)
        ? Directory.GetDirectories(_klasor).Select(Path.GetFileName).ToArray()! : [];

    public object? GetValue(string ad, object? varsayilan = null)
    {
        var d = Bul(Degerler(), ad);
        if (d == null) return varsayilan;
        return (string?)d.Attribute("type") == "int" ? int.Parse(d.Value) : d.Value;
    }

    public void SetValue(string ad, object deger) =>
        SetValue(ad, deger, deger is int ? RegistryValueKind.DWord : RegistryValueKind.String);

    public void SetValue(string ad, object deger, RegistryValueKind tur)
    {
        if (!_yazilabilir) throw new UnauthorizedAccessException("Anahtar yazmak icin acilmadi.");
        var kok = Degerler();
        Bul(kok, ad)?.Remove();
        var d = new XElement("value", new XAttribute("name", ad));
        if (tur == RegistryValueKind.DWord) d.Add(new XAttribute("type", "int"), Convert.ToInt32(deger).ToString());
        else d.Add(new XAttribute("type", "string"), deger.ToString());
        kok.Add(d);
        Kaydet(kok);
    }

    private static XElement? Bul(XElement kok, string ad) =>
        kok.Elements("value").FirstOrDefault(d => string.Equals((string?)d.Attribute("name"), ad, StringComparison.OrdinalIgnoreCase));

    private XElement Degerler() => File.Exists(Dosya) ? XElement.Load(Dosya) : new XElement("values");

    private void Kaydet(XElement kok)
    {
        Directory.CreateDirectory(_klasor);
        kok.Save(Dosya);
    }

    /// <summary>
    /// Empty here, where the real RegistryKey closes its handle.
    /// </summary>
    public void Dispose() { }
}
