/*
 * Tests the service's background loops and its command-line modes. Hazirla writes settings to a
 * new temporary data folder. It turns off the portal and update checking and points the license,
 * notification and update URLs at the helper HTTP server. Calistir runs WebServisi until every
 * expected text is in servis.log or the time runs out, then stops it and returns the log. The
 * other tests run built programs through Surec: the service DLL in its trial-notification mode,
 * and the installer under mono, which is always uninstalled afterwards.
 */
using System.Diagnostics;
using EldaTia.Servis;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;
using EvleBex.Core.Lisans;

namespace EvleBex.Tests.Servis;

/// <summary>Servisin arka plan donguleri (WebServisi) ve <c>--deneme-bildir</c> kipi.</summary>
public class ServisTests
{
    private static (Ayarlar Ayar, string Yol) Hazirla(Action<Ayarlar>? ayarla = null)
    {
        var veri = Ortam.GeciciKlasor("servis");
        var ayar = new Ayarlar
        {
            VeriKlasoru = veri, WebAcik = false, GuncellemeKipi = GuncellemeKipi.Kapali,
            LisansAdresi = Sunucu.HttpAdres + "/api/eldatia/dogrula",
            BildirimAdresi = Sunucu.HttpAdres + "/api/eldatia/deneme",
            GuncellemeAdresi = Sunucu.HttpAdres + "/guncelleme/duyuru.json",
        };
        // Caller changes are applied before writing, so the file and the returned object agree.
        ayarla?.Invoke(ayar);
        var yol = Path.Combine(veri, "ayarlar.json");
        ayar.Yaz(yol);
        return (ayar, yol);
    }

    /// <summary>WebServisi'ni beklenen her satir servis.log'a dusene (ya da sure dolana) kadar calistirir; gunlugu doner.</summary>
    private static async Task<string> Calistir(Ayarlar ayar, string yol, int saniye, params string[] beklenen)
    {
        var gunlukYolu = Path.Combine(ayar.VeriKlasoru, "servis.log");
        using var servis = new WebServisi(ayar, new Gunluk(gunlukYolu, false), yol);
        await servis.StartAsync(CancellationToken.None);
        string Oku() => File.Exists(gunlukYolu) ? File.ReadAllText(gunlukYolu) : "";
        // Every 250 ms the log is read once per pass, because Oku() is evaluated when the Contains
        // delegate is made, and checked for every expected text.
        for (var bitis = DateTime.UtcNow.AddSeconds(saniye); DateTime.UtcNow < bitis && !beklenen.All(Oku().Contains);)
            await Task.Delay(250);
        // The service is stopped even after a timeout, so the returned log may lack lines and the
        // asserts then fail.
        await servis.StopAsync(CancellationToken.None);
        return Oku();
    }

    [Fact]
    public async Task Donguler_Deneme_Bildirim_GuncellemeKapali_Sinir_Bekci()
    {
        var sn = TimeSpan.FromSeconds(1);
        // fatma has three active sessions, logged in 3000, 2000 and 1000 s ago, each with input
        // just now. gul's session has had no input for 3600 s.
        using var w = new SahteWindows().Ekle("oturumlar",
            SahteWindows.Oturum(71, "fatma", false, 3000 * sn, son: TimeSpan.Zero),
            SahteWindows.Oturum(72, "fatma", false, 2000 * sn, son: TimeSpan.Zero),
            SahteWindows.Oturum(73, "fatma", false, 1000 * sn, son: TimeSpan.Zero),
            SahteWindows.Oturum(74, "gul", false, 5000 * sn, son: 3600 * sn));
        // With at most 2 sessions per user and a 30-minute idle limit, fatma's oldest session #71
        // must go, leaving #72 and #73. gul's #74, idle 60 minutes, must go too.
        var (ayar, yol) = Hazirla(a => (a.WebAzamiOturum, a.OturumBostaDakika) = (2, 30));

        var gunluk = await Calistir(ayar, yol, 70, "#71", "#74", "Guncelleme denetimi kapali.");

        Assert.Contains("--- EvleBex Web basladi", gunluk);
        Assert.Contains(Deneme.Kur(ayar).Durum(DateTimeOffset.Now).Mesaj, gunluk);
        Assert.Contains("Guncelleme denetimi kapali.", gunluk);
        // The short device id is derived from the fingerprint stored in cihaz.kimlik. The helper
        // server must have recorded a notification line with that id.
        var kimlik = KisaKimlik.Uret(CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik")));
        Assert.Contains(File.ReadLines(Path.Combine(Sunucu.Klasor, "deneme-bildirimleri.txt")), s => s.Contains(kimlik) && s.Contains("durum"));
        Assert.False(SahteWindows.Var("oturumlar", "71|fatma"));
        Assert.True(SahteWindows.Var("oturumlar", "72|fatma") && SahteWindows.Var("oturumlar", "73|fatma"));
        Assert.False(SahteWindows.Var("oturumlar", "74|gul"));
        Assert.Contains("--- EvleBex Web durdu (durdurma istendi)", gunluk);
    }

    [Fact]
    public async Task Lisans_AnahtarlaSunucuReddeder()
    {
        var (ayar, yol) = Hazirla(a => a.LisansAnahtar = "TSG-0000-0000-0000");

        // Waits up to 30 s for the license line. The helper server's refusal leaves calisabilir
        // False.
        var gunluk = await Calistir(ayar, yol, 30, "Lisans: ");

        Assert.Contains("Lisans: sunucu, calisabilir: False - Anahtar TSG-0000-0000-0000 bu sunucuda kayitli degil", gunluk);
    }

    [Fact]
    public void DenemeBildir_AliciAlirsa0_YoksaIki()
    {
        var (_, yol) = Hazirla();
        // The mode exits with 0 when the receiver accepts and with 2 when nothing listens at the
        // notification URL.
        Assert.Equal(0, Bildir(yol));
        var (_, kapali) = Hazirla(a => a.BildirimAdresi = $"http://127.0.0.1:{Ortam.BosPort()}/api/eldatia/deneme");
        Assert.Equal(2, Bildir(kapali));

        // Runs the built service DLL with dotnet from the repository root.
        static int Bildir(string ayarYolu) => Surec(Ortam.Kok, "dotnet",
            Path.Combine(Ortam.Kok, "src/EldaTia/Servis/bin/Debug/net10.0/EldaTia.Servis.dll"), "--deneme-bildir", "kurulum", "--ayar", ayarYolu);
    }

    [Fact]
    public void Kurulum_ServisiBaslatir_DenetimPortuGorur()
    {
        // WebAcik is true so the installed service opens the portal port.
        var (ayar, _) = Hazirla(a => a.WebAcik = true);
        var port = Ortam.BosPort();
        try
        {
            Assert.Equal(0, Kurulum($"/hedef:{Path.Combine(ayar.VeriKlasoru, "program")}", $"/veri:{ayar.VeriKlasoru}",
                $"/port:{port}", "/ad:127.0.0.1", "/kapsam:any", "/sessiz"));
            // Polls every 250 ms for up to 30 s until the port accepts TCP connections.
            for (var bitis = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < bitis && !Dinleniyor(port);) Thread.Sleep(250);
            Assert.Equal(1, Kurulum("/denetim"));
            // The check writes denetim.log into the data folder, which must list the port as
            // listening.
            var rapor = File.ReadAllText(Path.Combine(ayar.VeriKlasoru, "denetim.log"));
            Assert.Contains($"[ TAMAM ]  {port} portu dinleniyor.", rapor);
        }
        finally { Kurulum("/kaldir"); }

        static bool Dinleniyor(int port)
        {
            // A completed TCP connect means something listens; a refusal throws SocketException.
            try { using var t = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        // The installer runs under mono with the data folder as its working directory.
        int Kurulum(params string[] args) => Surec(ayar.VeriKlasoru, "mono", [Path.Combine(Ortam.Kok, "paket/EldaTia.Kurulum.exe"), .. args]);
    }

    /// <summary>Programi verilen klasorde calistirip bitmesini bekler; cikis kodunu doner.</summary>
    private static int Surec(string klasor, string dosya, params string[] argumanlar)
    {
        var bilgi = new ProcessStartInfo(dosya) { RedirectStandardOutput = true, WorkingDirectory = klasor };
        foreach (var a in argumanlar) bilgi.ArgumentList.Add(a);
        using var surec = Process.Start(bilgi)!;
        // Standard output is read to the end before WaitForExit, so the child cannot block on a
        // full pipe.
        surec.StandardOutput.ReadToEnd();
        surec.WaitForExit();
        return surec.ExitCode;
    }
}
