namespace EvleBex.Core.Web;

/// <summary>
/// Windows güvenlik duvarında portalın ve geçidin gelen bağlantı kuralları (netsh advfirewall).
/// Kural adları denetim ve kaldırma ile ortaktır.
/// </summary>
public static class PortalDuvari
{
    private const string PortalKurali = "EvleBex Web - web portali";
    private const string GecitKurali = "EvleBex Web - web gecidi";

    /// <summary>Portal portunun kuralını kurar ya da yeniler.</summary>
    public static void Ac(int port, Action<string> gunluk, string kapsam) => KuralAc(PortalKurali, port, gunluk, kapsam);

    /// <summary>Portal kuralını kaldırır.</summary>
    public static void Kapat(Action<string> gunluk) => KuralSil(PortalKurali, gunluk);

    /// <summary>Geçidin kendi portunun kuralını kurar ya da yeniler.</summary>
    public static void GecitAc(int port, Action<string> gunluk, string kapsam) => KuralAc(GecitKurali, port, gunluk, kapsam);

    /// <summary>Geçit kuralını kaldırır.</summary>
    public static void GecitKapat(Action<string> gunluk) => KuralSil(GecitKurali, gunluk);

    /// <summary>
    /// Kullanıcının yazdığı kapsamı netsh'in anladığı biçime getirir: boş → LocalSubnet;
    /// "Any" → any; ağ listeleri (10.8.0.0/24, …) boşlukları atılarak kalır.
    /// </summary>
    public static string Duzelt(string kapsam)
    {
        var k = string.Join(",", (kapsam ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries));
        return k.ToLowerInvariant() switch
        {
            "" or "localsubnet" => "LocalSubnet",
            "any" => "any",
            _ => k,
        };
    }

    private static void KuralAc(string ad, int port, Action<string> gunluk, string kapsam)
    {
        var ag = Duzelt(kapsam);
        Komut.Calistir("netsh.exe", $"advfirewall firewall delete rule name=\"{ad}\"");
        var (kod, cikti) = Komut.Calistir("netsh.exe",
            $"advfirewall firewall add rule name=\"{ad}\" dir=in action=allow protocol=TCP localport={port} remoteip={ag} profile=any enable=yes");
        gunluk(kod == 0
            ? $"Guvenlik duvari: '{ad}' kurali acik ({port}, {ag})."
            : $"Guvenlik duvari: '{ad}' kurali acilamadi ({kod}): {Komut.IlkSatir(cikti)}");
    }

    private static void KuralSil(string ad, Action<string> gunluk)
    {
        if (Komut.Calistir("netsh.exe", $"advfirewall firewall show rule name=\"{ad}\"").Kod != 0) return;
        var (kod, cikti) = Komut.Calistir("netsh.exe", $"advfirewall firewall delete rule name=\"{ad}\"");
        gunluk(kod == 0
            ? $"Guvenlik duvari: '{ad}' kurali kaldirildi."
            : $"Guvenlik duvari: '{ad}' kurali kaldirilamadi ({kod}): {Komut.IlkSatir(cikti)}");
    }
}
