using System.ComponentModel;
using System.Diagnostics;

namespace EvleBex.Core.Web;

/// <summary>Windows komutlarını (sc.exe, netsh.exe) penceresiz çalıştırır ve çıktısını toplar.</summary>
internal static class Komut
{
    /// <summary>Çıkış kodu ve çıktı; komut bulunamaz ya da süre dolarsa kod -1.</summary>
    public static (int Kod, string Cikti) Calistir(string dosya, string argumanlar)
    {
        try
        {
            using var surec = Process.Start(new ProcessStartInfo(dosya, argumanlar)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var hata = surec.StandardError.ReadToEndAsync();
            var cikti = surec.StandardOutput.ReadToEndAsync();
            if (!surec.WaitForExit(60000))
            {
                try { surec.Kill(); } catch (InvalidOperationException) { }
                return (-1, "");
            }
            return (surec.ExitCode, cikti.Result + hata.Result);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return (-1, e.Message);
        }
    }

    /// <summary>Çıktının ilk dolu satırı (günlük için).</summary>
    public static string IlkSatir(string cikti) =>
        cikti.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
}
