namespace Sunucular;

/// <summary>Licence server (always refuses), trial notification receiver and update server.</summary>
internal static class LisansRolu
{
    public static void Ekle(WebApplication app, string klasor) { }
}
