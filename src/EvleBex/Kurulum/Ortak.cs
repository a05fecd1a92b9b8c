/*
 * Shared helpers for install, uninstall and checking: line output that goes either to the console
 * with colours or to a target set by CiktiHedefi, running external commands with captured output
 * and a timeout, sc and schtasks wrappers for the service and task, and default folders. Every
 * write goes through one private method under a lock, so lines from different threads stay whole.
 * Commands report failure as exit code -1 and a message instead of throwing.
 */
using System.Diagnostics;
using System.Security.Principal;
using EvleBex.Core.Ayar;

namespace EvleBex.Kurulum;

/// <summary>Kurulum, kaldırma ve denetimin ortak parçaları: çıktı, Windows komutları, yollar.</summary>
internal static class Ortak
{
    /// <summary>
    /// Null means console output; set through CiktiHedefi and read only under _kilit.
    /// </summary>
    static Action<string>? _hedef;
    static readonly object _kilit = new();

    /// <summary>Program klasörü (%ProgramFiles%\Progress\EldaTia).</summary>
    public static string VarsayilanHedef { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Progress", "EldaTia");

    /// <summary>Veri klasörü (%ProgramData%\Progress\EldaTia).</summary>
    public static string VarsayilanVeri { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Progress", "EldaTia");

    /// <summary>Tüm kullanıcıların Başlat menüsü programları.</summary>
    public static string BaslatKlasoru { get; internal set; } =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

    public static string Surum => Ayarlar.Surum;

    /// <summary>Çıktıyı sihirbazın günlük kutusuna verir; null: yeniden konsola.</summary>
    public static void CiktiHedefi(Action<string>? hedef)
    {
        lock (_kilit) _hedef = hedef;
    }

    /// <summary>
    /// The plain overload passes no colour; when a target is set, colours are dropped anyway.
    /// </summary>
    public static void Yaz(string satir) => Yaz(satir, null);
    /// <summary>
    /// An empty line before each heading separates steps in the output.
    /// </summary>
    public static void Adim(string baslik) { Yaz(""); Yaz("== " + baslik + " ==", ConsoleColor.Cyan); }
    public static void Uyari(string metin) => Yaz(metin, ConsoleColor.Yellow);
    public static void Hata(string metin) => Yaz(metin, ConsoleColor.Red);

    static void Yaz(string satir, ConsoleColor? renk)
    {
        lock (_kilit)
        {
            // With a target set, the line goes only there and nothing reaches the console.
            if (_hedef is not null) { _hedef(satir); return; }
            // Setting and resetting the colour sit inside the lock, so another thread's line
            // cannot print in this colour.
            if (renk is { } r) Console.ForegroundColor = r;
            Console.WriteLine(satir);
            if (renk is not null) Console.ResetColor();
        }
    }

    /// <summary>Bir programı çalıştırır; çıkış kodu ve çıktısı (hata akışı dahil). Çalışmazsa -1.</summary>
    public static (int cikis, string cikti) Calistir(string exe, string args, int zamanAsimiMs)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                }
            };
            p.Start();
            // Both streams are read asynchronously before waiting; otherwise a child that fills
            // one pipe buffer would block and the wait would time out.
            var hata = p.StandardError.ReadToEndAsync();
            var cikti = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(zamanAsimiMs))
            {
                // The process may already have exited between the wait and Kill; that exception is
                // ignored.
                try { p.Kill(); } catch (InvalidOperationException) { }
                return (-1, $"{exe} {zamanAsimiMs / 1000} saniyede bitmedi.");
            }
            // The untimed wait after a successful timed wait lets redirected output finish before
            // the results are read.
            p.WaitForExit();
            // Standard output comes first, then the error stream, joined with no separator and
            // trimmed.
            return (p.ExitCode, (cikti.Result + hata.Result).Trim());
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, exe + " calistirilamadi: " + e.Message);
        }
    }

    public static (int cikis, string cikti) Sc(string args) => Calistir("sc.exe", args, 60000);
    public static (int cikis, string cikti) Schtasks(string args) => Calistir("schtasks.exe", args, 60000);

    /// <summary>
    /// sc query exits non-zero when the service is not registered.
    /// </summary>
    public static bool ServisVar() => Sc("query EldaTia").cikis == 0;

    public static bool GorevVar() => Schtasks("/Query /TN \"EldaTia sertifika yenileme\"").cikis == 0;

    /// <summary>Servis durana (ya da silinene) kadar bekler; süre dolarsa false.</summary>
    public static bool ServisDurmasiniBekle(TimeSpan sure)
    {
        var son = DateTime.UtcNow + sure;
        while (true)
        {
            var (kod, cikti) = Sc("query EldaTia");
            // A failing query counts as stopped, so a deleted service ends the wait with true.
            if (kod != 0 || cikti.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) return true;
            // The time is checked after the query, so at least one query runs even with a zero
            // duration; polling is every half second.
            if (DateTime.UtcNow > son) return false;
            Thread.Sleep(500);
        }
    }

    /// <summary>Adı verilen süreçleri sonlandırır; kaç tane kapatıldığını döner.</summary>
    public static int SurecleriBitir(string[] adlar)
    {
        var sayi = 0;
        foreach (var p in adlar.SelectMany(Process.GetProcessesByName))
        {
            using (p)
            {
                // Only processes that could be killed are counted; one that already exited or is
                // denied is skipped. Each waits up to 10 seconds to be gone.
                try { p.Kill(); p.WaitForExit(10000); sayi++; }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return sayi;
    }

    /// <summary>Yönetici olarak mı çalışıyor (Mono'da root).</summary>
    public static bool YoneticiMi()
    {
        using var kimlik = WindowsIdentity.GetCurrent();
        // Checks membership of the built-in Administrators role for the current Windows identity.
        return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
