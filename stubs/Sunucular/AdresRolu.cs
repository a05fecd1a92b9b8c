// STAND-IN: the public outside-address services (api.ipify.org and the like) that DisAdres asks.
namespace Sunucular;

/// <summary>Dış adres yankısı: soranın adresini, genel adres servisleri gibi düz metin olarak döner.</summary>
internal static class AdresRolu
{
    public static void Ekle(WebApplication app) =>
        app.MapGet("/ip", (HttpContext c) => c.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "");
}
