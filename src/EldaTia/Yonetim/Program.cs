using System;
using System.IO;
using System.Windows.Forms;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Yonetim;

namespace EldaTia.Yonetim;

internal static class Program
{
    /// <summary>
    /// Varsayılan ayar yolu; komut satırında --ayar verilmezse bu kullanılır.
    /// </summary>
    public static string VarsayilanAyarYolu { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Progress", "EldaTia", "ayarlar.json");

    [STAThread]
    private static int Main(string[] args)
    {
        string ayarYolu = Deger(args, "--ayar") ?? VarsayilanAyarYolu;

        EvleBex.Core.Urun.Bildir("eldatia", "EvleBex Web", "EldaTia");

        // The scheduled renewal run: before the password gate, with no window.
        if (Array.Exists(args, a => a.Equals("--sertifika-yenile", StringComparison.OrdinalIgnoreCase)))
        {
            return SertifikaSekmesi.Yenile(ayarYolu);
        }

        ApplicationConfiguration.Initialize();
        try
        {
            if (!ParolaGec(ayarYolu))
            {
                return 1;
            }

            Application.Run(new AnaPencere(ayarYolu));
            return 0;
        }
        catch (Exception e)
        {
            // Any exception from the password gate or from the main window's run ends in this box
            // and exit code 1.
            MessageBox.Show(e.Message, "EvleBex Web Yönetim", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Parola kapısı: ana pencere açılmadan önce sorulur; geçilmezse pencere hiç açılmaz.
    /// Parola henüz belirlenmemişse pencere yeni parola belirleme için açılır.
    /// </summary>
    private static bool ParolaGec(string ayarYolu)
    {
        // Settings are read again here; the main window reads them independently afterwards.
        Ayarlar ayarlar = Ayarlar.Oku(ayarYolu);
        using ParolaPenceresi soran = new(ayarlar, ayarYolu, !ParolaPenceresi.Belirlenmis(ayarlar));
        return soran.ShowDialog() == DialogResult.OK;
    }

    private static string? Deger(string[] args, string anahtar)
    {
        // The flag is matched ignoring case; its value is the next argument. A flag given last
        // with no value yields null, so the default path is used.
        int i = Array.FindIndex(args, a => a.Equals(anahtar, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
