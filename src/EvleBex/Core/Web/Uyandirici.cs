using System.Net;
using System.Net.Sockets;

namespace EvleBex.Core.Web;

/// <summary>
/// Wake-on-LAN: kapalı bilgisayarı yerel ağa yayınlanan "sihirli paketle" uyandırır ve uzak
/// masaüstü portunun (3389) cevap vermesini bekler.
/// </summary>
public static class Uyandirici
{
    private const int UzakMasaustuPortu = 3389;

    /// <summary>"AA-BB-CC-DD-EE-FF", "aa:bb:…" ya da "AABBCCDDEEFF" → 6 bayt; biçimsizse null.</summary>
    public static byte[]? MacCoz(string mac)
    {
        var parcalar = (mac ?? "").Trim().Split('-', ':', '.', ' ');
        var hex = string.Concat(parcalar);
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return null;
        // Separators, when used, must split the address into equal groups (6×2 or 3×4).
        if (parcalar.Length is not (1 or 3 or 6) || parcalar.Any(p => p.Length != 12 / parcalar.Length)) return null;
        return Enumerable.Range(0, 6).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>Sihirli paketi yerel ağa yayınlar (UDP 9): 6 × FF ve 16 kez MAC adresi.</summary>
    public static void Gonder(string mac, Action<string>? gunluk = null)
    {
        var adres = MacCoz(mac);
        if (adres == null)
        {
            gunluk?.Invoke($"Uyandirma: MAC adresi bicimsiz ({mac}).");
            return;
        }
        var paket = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(adres, 16).SelectMany(a => a)).ToArray();
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            udp.Send(paket, paket.Length, new IPEndPoint(IPAddress.Broadcast, 9));
            gunluk?.Invoke($"Uyandirma: sihirli paket gonderildi ({mac}).");
        }
        catch (SocketException e)
        {
            gunluk?.Invoke($"Uyandirma: paket gonderilemedi ({mac}): {e.Message}");
        }
    }

    /// <summary>Bilgisayarın uzak masaüstü portu şu an cevap veriyor mu?</summary>
    public static bool Ayakta(string makine)
    {
        try
        {
            using var tcp = new TcpClient();
            return tcp.ConnectAsync(makine, UzakMasaustuPortu).Wait(TimeSpan.FromSeconds(2)) && tcp.Connected;
        }
        catch (Exception e) when (e is SocketException or AggregateException or ArgumentException) { return false; }
    }

    /// <summary>Bilgisayar cevap verene, süre dolana ya da iptal edilene kadar bekler.</summary>
    public static bool Bekle(string makine, TimeSpan sure, CancellationToken iptal = default)
    {
        var bitis = DateTime.UtcNow + sure;
        while (!iptal.IsCancellationRequested)
        {
            if (Ayakta(makine)) return true;
            if (DateTime.UtcNow >= bitis || iptal.WaitHandle.WaitOne(TimeSpan.FromSeconds(3))) return false;
        }
        return false;
    }
}
