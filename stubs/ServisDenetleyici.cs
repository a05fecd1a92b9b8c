// STAND-IN (off Windows only): System.ServiceProcess.ServiceController for the console under Mono,
// whose own ServiceController throws NotImplementedException. It asks the service manager the way
// an administrator would, with `sc.exe query <name>` (the stand-in sc.exe on PATH), and reads the
// "STATE : <n> ..." line. Only the members the console calls are here.
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace System.ServiceProcess;

internal sealed class ServiceController : IDisposable
{
    private readonly string ad;

    public ServiceController(string ad) => this.ad = ad;

    /// <summary>Servisin durumu; servis kayıtlı değilse InvalidOperationException.</summary>
    public ServiceControllerStatus Status
    {
        get
        {
            using Process sc = Process.Start(new ProcessStartInfo("sc.exe", $"query \"{ad}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            })!;
            string cikti = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            Match durum = Regex.Match(cikti, @"STATE\s*:\s*(\d+)");
            if (sc.ExitCode != 0 || !durum.Success) throw new InvalidOperationException($"Service {ad} was not found on computer '.'.");
            return (ServiceControllerStatus)int.Parse(durum.Groups[1].Value);
        }
    }

    public void Dispose()
    {
    }
}
