namespace EvleBex.Core;

public static partial class Dil
{
    /// <summary>Yönetim konsolunun metinleri.</summary>
    private static readonly Dictionary<string, string> KonsolMetinleri = new()
    {
    };
}
