/*
 * Starts the helper server process from stubs/Sunucular on first use and shares it across the test
 * run. It uses two free local ports and a temporary folder. Baslat waits until the HTTP port
 * answers /ip before any address property returns. The process is killed when the test process
 * exits or the AppDomain unloads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvleBex.Tests;

/// <summary>Stand-in sunucular (stubs/Sunucular): test calismasinda bir kez bos yerel portlarda
/// baslar, test sureci bitince durur.</summary>
internal static class Sunucu
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Baslat once even under parallel tests. An exception
    /// from Baslat is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<(int Http, int Https, string Klasor)> Calisan = new(Baslat);

    public static int Https => Calisan.Value.Https;
    public static string Klasor => Calisan.Value.Klasor;
    public static string HttpAdres => $"http://127.0.0.1:{Calisan.Value.Http}";
    public static string HttpsAdres => $"https://127.0.0.1:{Https}";

    private static (int, int, string) Baslat()
    {
        var dll = Path.Combine(Ortam.Kok, "stubs/Sunucular/bin/Debug/net10.0/Sunucular.dll");
        var (http, https, klasor) = (Ortam.BosPort(), Ortam.BosPort(), Ortam.GeciciKlasor("sunucular"));
        // Built into both test projects (net48 has no ArgumentList); the paths hold no quotes.
        var bilgi = new ProcessStartInfo("dotnet", $"\"{dll}\" --http {http} --https {https} --klasor \"{klasor}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var surec = Process.Start(bilgi)!;
        // Both streams are redirected and drained asynchronously, so the child never blocks
        // writing output.
        surec.OutputDataReceived += (_, _) => { };
        surec.ErrorDataReceived += (_, _) => { };
        surec.BeginOutputReadLine();
        surec.BeginErrorReadLine();
        // Kill errors, such as a process that has already exited, are ignored.
        EventHandler bitir = (_, _) => { try { surec.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += bitir;
        AppDomain.CurrentDomain.DomainUnload += bitir;   // xunit runs net48 tests in an AppDomain of their own

        using var istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Retries every 200 ms for up to 60 s, and each request may take 2 s. An early process
        // exit ends the wait with its exit code.
        for (var bitis = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < bitis; Thread.Sleep(200))
        {
            if (surec.HasExited) throw new InvalidOperationException($"Sunucular kapandi ({surec.ExitCode}): {dll}");
            // GetStringAsync throws on a failed or non-success response, so the ports are returned
            // only once /ip answers successfully.
            try { istemci.GetStringAsync($"http://127.0.0.1:{http}/ip").GetAwaiter().GetResult(); return (http, https, klasor); }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        throw new TimeoutException("Sunucular yanit vermedi: " + dll);
    }
}
