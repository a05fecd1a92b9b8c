namespace Sunucular;

/// <summary>RD web gateway (Myrtille) stand-in.</summary>
internal static class GecitRolu
{
    public static void Ekle(WebApplication app, string klasor) { }
}
