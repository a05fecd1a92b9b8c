// STAND-IN: the public outside-address services (api.ipify.org and the like) that DisAdres asks.
namespace Sunucular;

/// <summary>Outside-address echo: answers the caller's address as plain text, like a public address service.</summary>
internal static class AdresRolu
{
    public static void Ekle(WebApplication app) =>
        app.MapGet("/ip", (HttpContext c) => c.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "");
}
