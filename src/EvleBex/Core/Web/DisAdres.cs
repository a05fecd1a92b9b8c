using System.Net;
using System.Net.Http;

namespace EvleBex.Core.Web;

/// <summary>Sunucunun dışarıdan nasıl göründüğünü (dış IP adresini) adres servislerine sorar.</summary>
public static class DisAdres
{
    /// <summary>Sorulan servisler; EVLEBEX_DIS_ADRES ortam değişkeni (";" ile ayrılmış) listeyi değiştirir.</summary>
    private static readonly string[] Servisler =
        ["https://api.ipify.org", "https://icanhazip.com", "https://checkip.amazonaws.com"];

    /// <summary>İlk yanıt veren servisin bildirdiği adres; hiçbiri yanıt vermezse null.</summary>
    public static async Task<string?> BulAsync()
    {
        var liste = Environment.GetEnvironmentVariable("EVLEBEX_DIS_ADRES") is { Length: > 0 } ortam
            ? ortam.Split([';'], StringSplitOptions.RemoveEmptyEntries)
            : Servisler;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        foreach (var servis in liste)
        {
            try
            {
                var yanit = (await http.GetStringAsync(servis).ConfigureAwait(false)).Trim();
                if (IPAddress.TryParse(yanit, out var ip)) return ip.ToString();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
        }
        return null;
    }
}
