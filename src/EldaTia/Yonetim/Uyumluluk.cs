namespace EldaTia.Yonetim;

/// <summary>
/// .NET Framework 4.8 (Mono) ile derlerken .NET'in WinForms şablonunun ürettiği sınıfın yerini tutar.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
