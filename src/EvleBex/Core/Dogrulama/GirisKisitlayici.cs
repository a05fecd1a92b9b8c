using System.Net;
using System.Net.Sockets;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Adres başına başarısız giriş sayacı: sayım süresi içinde eşiğe varan adres engel süresi boyunca
/// engellenir. Başarılı giriş sayacı sıfırlar.
/// </summary>
public sealed class GirisKisitlayici
{
    private sealed class Durum
    {
        public readonly List<DateTimeOffset> Denemeler = [];
        public DateTimeOffset EngelSonu;
    }

    private readonly Dictionary<string, Durum> _adresler = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Geri döngü ya da özel ağ (10/8, 172.16/12, 192.168/16, yerel bağlantı, fc00::/7) adresi mi?</summary>
    public static bool YerelMi(string ip)
    {
        if (!IPAddress.TryParse(ip, out var adres)) return false;
        if (adres.IsIPv4MappedToIPv6) adres = adres.MapToIPv4();
        if (IPAddress.IsLoopback(adres)) return true;
        var b = adres.GetAddressBytes();
        if (adres.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        return adres.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC;
    }

    /// <summary>Adres şu an engelli mi; öyleyse <paramref name="geri"/> kalan süredir.</summary>
    public bool Engelli(string ip, DateTimeOffset simdi, out TimeSpan geri)
    {
        lock (_adresler)
        {
            geri = _adresler.TryGetValue(ip, out var d) && d.EngelSonu > simdi ? d.EngelSonu - simdi : TimeSpan.Zero;
            return geri > TimeSpan.Zero;
        }
    }

    /// <summary>Başarısız denemeyi sayar; son <paramref name="sayimDakika"/> içinde eşiğe varınca engeller.</summary>
    public void Basarisiz(string ip, int esik, int sayimDakika, int engelDakika, DateTimeOffset simdi)
    {
        lock (_adresler)
        {
            if (!_adresler.TryGetValue(ip, out var d)) _adresler[ip] = d = new Durum();
            d.Denemeler.RemoveAll(t => t <= simdi.AddMinutes(-sayimDakika));
            d.Denemeler.Add(simdi);
            if (d.Denemeler.Count < esik) return;
            d.EngelSonu = simdi.AddMinutes(engelDakika);
            d.Denemeler.Clear();
        }
    }

    /// <summary>Başarılı giriş adresin sayacını siler.</summary>
    public void Basarili(string ip)
    {
        lock (_adresler) _adresler.Remove(ip);
    }
}
