/*
 * Installs the product in a fixed order: stop the running service, close open management consoles,
 * copy the package next to the installer into the target folder, merge command-line options into
 * the settings file, write registry entries and Start-menu shortcuts, set up the web gateway, then
 * register and start the service. Each step reports through Ortak. A failed copy, settings step or
 * service registration returns 1; failures elsewhere print a warning and installation continues.
 * The Ayarlar object loaded in the settings step is handed to Gecit, which may write the file
 * again once the gateway port is known.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using EvleBex.Core.Ayar;
using EvleBex.Core.Web;
using Microsoft.Win32;

namespace EvleBex.Kurulum;

/// <summary>
/// Asıl kurulum: Denetim'in baktığı, Kaldirma'nın geri aldığı her şey. Adımlar Ortak üzerinden
/// anlatılır; yalnızca ürünün kendisi kurulamazsa sıfırdan farklı döner.
/// </summary>
internal static class Kurulum
{
    /// <summary>Paket: kurulum programının yanındaki dosyalar.</summary>
    internal static string Paket { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

    public static int Calistir(Secenekler s)
    {
        var hedef = Path.GetFullPath(s.Hedef);
        var veri = Path.GetFullPath(s.Veri);
        var ayarYolu = Path.Combine(veri, "ayarlar.json");

        Ortak.Adim("Servis durduruluyor");
        // The service is stopped only when sc reports it RUNNING. A stopped or absent service goes
        // straight on to the copy.
        if (Ortak.Sc("query EldaTia").cikti.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            Ortak.Sc("stop EldaTia");
            // A timeout only warns; the copy is still attempted and may then fail on locked files.
            Ortak.Yaz(Ortak.ServisDurmasiniBekle(TimeSpan.FromSeconds(45))
                ? "Servis durdu." : "Servis 45 saniyede durmadi; dosyalar kilitli olabilir.");
        }
        else
        {
            Ortak.Yaz("Calisan servis yok.");
        }

        // Running executables cannot be overwritten on Windows, so open consoles are killed before
        // their files are copied.
        var acik = Ortak.SurecleriBitir(["EldaTia.Yonetim"]);
        if (acik > 0) Ortak.Yaz($"{acik} acik yonetim konsolu kapatildi.");

        Ortak.Adim("Program dosyalari");
        try
        {
            // Copies everything beside the installer. When the installer already runs from the
            // target folder, nothing is copied and the count is 0.
            var sayi = Kopyala(Path.GetFullPath(Paket), hedef);
            Ortak.Yaz($"{sayi} dosya kopyalandi: {hedef}");
            // A missing service executable only warns; the service registration below still points
            // at it.
            if (!File.Exists(Path.Combine(hedef, "EldaTia.Servis.exe")))
                Ortak.Uyari("Pakette EldaTia.Servis.exe yok; servis calismayacak.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ortak.Hata("Program dosyalari kopyalanamadi: " + e.Message);
            return 1;
        }

        Ortak.Adim("Ayarlar");
        Ayarlar a;
        try
        {
            Directory.CreateDirectory(veri);
            // User records and the certificate live here, so only SYSTEM and Administrators may read it.
            if (Ortak.Calistir("icacls.exe", $"\"{veri}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F", 60000).cikis != 0)
                Ortak.Uyari("Veri klasorunun izinleri daraltilamadi: " + veri);
            // The raw key set from the file before merging tells apart a key that is absent from
            // one holding its default; it is null when the file is missing.
            var eski = Denetim.AyariOku(ayarYolu);
            a = Ayarlar.Oku(ayarYolu);
            a.VeriKlasoru = veri;
            // What the command line leaves out stays as installed; a key not yet in the file gets the installer's default.
            if (s.Port > 0 || eski?.ContainsKey("web_port") != true) a.WebPort = s.Port > 0 ? s.Port : 8443;
            if (s.Kapsam.Length > 0 || eski?.ContainsKey("web_kapsam") != true) a.WebKapsam = s.Kapsam.Length > 0 ? s.Kapsam : "any";
            // The licence key and server name change only when given, so a reinstall without them
            // keeps what was stored.
            if (s.LisansAnahtari.Length > 0) a.LisansAnahtar = s.LisansAnahtari;
            if (s.SunucuAdi.Length > 0) a.WebSunucuAdi = s.SunucuAdi;
            // Still empty after the merge, so the external address is looked up synchronously. If
            // nothing is found, the name stays "" and only a warning is printed.
            if (string.IsNullOrWhiteSpace(a.WebSunucuAdi))
            {
                var dis = DisAdres.BulAsync().GetAwaiter().GetResult();
                if (dis is null) Ortak.Uyari("Dis adres bulunamadi; sunucu adi bos kaldi. Yonetim konsolundan girin.");
                else Ortak.Yaz("Dis adres bulundu: " + dis);
                a.WebSunucuAdi = dis ?? "";
            }
            // First write of the settings file; Gecit may write it again with the gateway port.
            a.Yaz(ayarYolu);
            Ortak.Yaz("Yazildi: " + ayarYolu);
            Ortak.Yaz("Lisans: " + (a.Kurulu ? "anahtar girildi" : "14 gunluk deneme"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Ortak.Hata("Ayar dosyasi okunamadi ya da yazilamadi: " + e.Message);
            Ortak.Yaz("Dosya bozuksa silin ve kurulumu yeniden calistirin.");
            return 1;
        }

        Ortak.Adim("Kayit defteri");
        // Records the install and data folders. Program.Main reads them back so that a later run
        // without /hedef or /veri reuses them.
        Kayit("SOFTWARE\\Progress Bilisim\\EldaTia", k =>
        {
            k.SetValue("Kurulum", hedef);
            k.SetValue("Veri", veri);
        });
        // Uninstall entry for the Windows programs list; its uninstall string runs this installer
        // with /kaldir.
        Kayit("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EldaTia", k =>
        {
            k.SetValue("DisplayName", "EvleBex Web");
            k.SetValue("DisplayVersion", Ortak.Surum);
            k.SetValue("Publisher", "Progress Bilisim");
            k.SetValue("InstallLocation", hedef);
            k.SetValue("UninstallString", $"\"{Path.Combine(hedef, "EldaTia.Kurulum.exe")}\" /kaldir");
        });

        Ortak.Adim("Baslat menusu");
        try
        {
            // Shortcut write failures only warn; the install is still counted as successful.
            Kisayol("EvleBex Web Yonetim.lnk", Path.Combine(hedef, "EldaTia.Yonetim.exe"), $"--ayar \"{ayarYolu}\"", hedef);
            Kisayol("EvleBex Web Kaldir.lnk", Path.Combine(hedef, "EldaTia.Kurulum.exe"), "/kaldir", hedef);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ortak.Uyari("Kisayol yazilamadi: " + e.Message);
        }

        Ortak.Adim("Sunucu ayarlari");
        // Writing 0 lets one user hold several sessions at once; a failure here only warns.
        Kayit("SYSTEM\\CurrentControlSet\\Control\\Terminal Server",
            k => k.SetValue("fSingleSessionPerUser", 0, RegistryValueKind.DWord), "Tek oturum kisiti kaldirildi.");

        Ortak.Adim("RD Web gecidi");
        Gecit(a, ayarYolu, veri);

        Ortak.Adim("Servis");
        // sc.exe needs the whole binPath value in outer quotes, with inner quotes escaped as \".
        // The result looks like binPath= "\"C:\...\EldaTia.Servis.exe\" --ayar
        // \"...\ayarlar.json\"" start= auto, so spaces in either path do not split the command.
        var komut = $"binPath= \"\\\"{Path.Combine(hedef, "EldaTia.Servis.exe")}\\\" --ayar \\\"{ayarYolu}\\\"\" start= auto";
        // An existing service is reconfigured instead of created again, so a reinstall updates its
        // path and settings file.
        var (kod, cikti) = Ortak.ServisVar() ? Ortak.Sc("config EldaTia " + komut) : Ortak.Sc("create EldaTia " + komut);
        if (kod != 0)
        {
            Ortak.Hata("Servis kaydedilemedi: " + cikti);
            return 1;
        }
        Ortak.Yaz("Servis kayitli: EldaTia (otomatik baslar)");
        // A start failure only warns and the method still returns 0, because the service is
        // registered and starts automatically later.
        var basla = Ortak.Sc("start EldaTia");
        if (basla.cikis == 0) Ortak.Yaz("Servis baslatildi.");
        else Ortak.Uyari("Servis baslatilamadi: " + basla.cikti);

        Ortak.Adim("Kurulum tamam");
        // Before the server name is known, a placeholder appears in the printed address.
        Ortak.Yaz($"Portal: https://{(a.WebSunucuAdi.Length > 0 ? a.WebSunucuAdi : "<dis-adres>")}:{a.WebPort}/");
        Ortak.Yaz("Denetim: EldaTia.Kurulum.exe /denetim");
        return 0;
    }

    /// <summary>Klasörü alt klasörleriyle kopyalar; kaç dosya kopyalandığını döner.</summary>
    static int Kopyala(string kaynak, string hedef)
    {
        Directory.CreateDirectory(hedef);
        // The check runs after CreateDirectory. Without it, installing from the target folder
        // would copy each file onto itself.
        if (string.Equals(kaynak.TrimEnd(Path.DirectorySeparatorChar), hedef.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) return 0;
        var sayi = 0;
        foreach (var dosya in Directory.GetFiles(kaynak))
        {
            File.Copy(dosya, Path.Combine(hedef, Path.GetFileName(dosya)), overwrite: true);
            sayi++;
        }
        foreach (var klasor in Directory.GetDirectories(kaynak))
            sayi += Kopyala(klasor, Path.Combine(hedef, Path.GetFileName(klasor)));
        return sayi;
    }

    static void Kayit(string yol, Action<RegistryKey> yaz, string? anlat = null)
    {
        try
        {
            // CreateSubKey opens or creates the key, so rerunning the installer overwrites the
            // same values.
            using var k = Registry.LocalMachine.CreateSubKey(yol);
            yaz(k);
            // When given, anlat replaces the default "Yazildi: HKLM\..." line.
            Ortak.Yaz(anlat ?? "Yazildi: HKLM\\" + yol);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Ortak.Uyari($"Kayit defterine yazilamadi (HKLM\\{yol}): {e.Message}");
        }
    }

    /// <summary>Başlat menüsüne Windows kısayolu (.lnk, MS-SHLLINK) yazar: yerel yol, çalışma klasörü, argümanlar.</summary>
    static void Kisayol(string ad, string exe, string argumanlar, string klasor)
    {
        using (var y = new BinaryWriter(File.Create(Path.Combine(Ortak.BaslatKlasoru, ad))))
        {
            // Header size; the fields written from here through the zero block after SW_SHOWNORMAL
            // add up to these 76 bytes.
            y.Write(0x4C);
            y.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            y.Write(0x02 | 0x10 | 0x20 | 0x80); // HasLinkInfo, HasWorkingDir, HasArguments, IsUnicode
            y.Write(new byte[4 + 3 * 8 + 4 + 4]); // attributes, times, size, icon
            y.Write(1); // SW_SHOWNORMAL
            y.Write(new byte[2 + 2 + 4 + 4]);
            // The path is stored in single-byte form with its terminating NUL. For "C:\a.exe",
            // yerel is 9 bytes.
            var yerel = Encoding.Default.GetBytes(exe + "\0");
            const int baslik = 0x1C, cilt = 17;
            // Link-info size, header size, flags, volume offset, local-path offset, network offset
            // and suffix offset. With the 9-byte example this gives size 28+17+9+1=55, local path
            // at 45 and suffix at 54, which is the single zero byte written after the path.
            foreach (var n in new[] { baslik + cilt + yerel.Length + 1, baslik, 1, baslik, baslik + cilt, 0, baslik + cilt + yerel.Length })
                y.Write(n);
            // These four ints plus the zero byte on the next line make the 17 bytes of cilt; the
            // label offset of 16 points at that zero byte.
            foreach (var n in new[] { cilt, 3, 0, 0x10 }) y.Write(n); // VolumeID: fixed disk, no label
            y.Write((byte)0);
            y.Write(yerel);
            y.Write((byte)0);
            // Working folder first, then arguments, in the order their flags imply. Each is
            // written as a character count followed by UTF-16 bytes, with no terminator.
            foreach (var metin in new[] { klasor, argumanlar })
            {
                y.Write((ushort)metin.Length);
                y.Write(Encoding.Unicode.GetBytes(metin));
            }
            // A four-byte zero ends the file after the strings.
            y.Write(0);
        }
        Ortak.Yaz("Kisayol: " + ad);
    }

    /// <summary>Myrtille: yoksa paketten kurar, yamalar ve portunu ayara yazar; olmazsa söyleyip geçer.</summary>
    static void Gecit(Ayarlar a, string ayarYolu, string veri)
    {
        var klasor = Denetim.GecitKlasoru();
        // The gateway is installed only when it is not found and the package holds a matching msi;
        // when several match, the first is used.
        if (klasor is null && Directory.GetFiles(Paket, "*Myrtille*.msi") is [var msi, ..])
        {
            var gunluk = Path.Combine(Ortak.VarsayilanVeri, "gecit-kurulum.log");
            Directory.CreateDirectory(Ortak.VarsayilanVeri);
            Ortak.Yaz("IIS bilesenleri hazirlaniyor...");
            // The exit code of dism is not checked; the msi install that follows reports its own
            // failure. Timeout is 30 minutes.
            Ortak.Calistir("dism.exe", "/online /enable-feature /featurename:IIS-WebServerRole /featurename:IIS-ASPNET45 " +
                "/featurename:IIS-WebSockets /all /norestart /quiet", 1800000);
            Ortak.Yaz("Gecit kuruluyor: " + Path.GetFileName(msi));
            var (kod, cikti) = Ortak.Calistir("msiexec.exe", $"/i \"{msi}\" /qn /norestart /l*v \"{gunluk}\"", 1800000);
            if (kod != 0) Ortak.Uyari($"Gecit kurulamadi ({kod}): {cikti} Ayrinti: {gunluk}");
            // The gateway is located again, so a failed msi leads to the not-installed warning
            // below.
            klasor = Denetim.GecitKlasoru();
        }
        if (klasor is null)
        {
            Ortak.Uyari("RD Web gecidi (Myrtille) kurulu degil ve kurulamadi; portal uygulamalari .rdp dosyasi olarak verir.");
            return;
        }
        Ortak.Yaz("Gecit: " + klasor);
        // Patching runs on every install, not only right after the gateway is installed; Yamala
        // leaves unchanged files alone.
        Yamala(klasor, veri);
        var port = Denetim.GecidinPortu();
        // A 0 leaves the stored gateway port as it was and skips the second settings write.
        if (port == 0) { Ortak.Uyari("Gecit hicbir https portunda cevap vermedi; web_gecit_port degismedi."); return; }
        a.WebGecitPort = port;
        // The gateway port is stored by rewriting the whole settings file from the shared Ayarlar
        // object.
        a.Yaz(ayarYolu);
        Ortak.Yaz("Gecit portu: " + port);
    }

    /// <summary>Geçit dosyalarını Denetim'in baktığı biçime getirir; yamalı dosyaya dokunmaz. Günlük: gecit-yama.log.</summary>
    internal static void Yamala(string klasor, string veri)
    {
        var gunluk = new List<string>();
        // Each file is read and changed by its function and written only when the text differs, so
        // a second run reports "degismedi". A missing or unwritable file is logged and the others
        // are still patched.
        void Dosya(string ad, Func<string, string> degistir)
        {
            var yol = Path.Combine(klasor, ad);
            try
            {
                if (!File.Exists(yol)) { gunluk.Add(ad + ": dosya yok"); return; }
                var eski = File.ReadAllText(yol);
                var yeni = degistir(eski);
                if (yeni != eski) File.WriteAllText(yol, yeni);
                gunluk.Add(ad + (yeni != eski ? ": yamalandi" : ": degismedi"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                gunluk.Add(ad + ": yazilamadi: " + e.Message);
            }
        }

        // Under a Turkish culture "connecting" upper-cases to "CONNECTİNG"; the client expects ASCII.
        Dosya("Default.aspx", m => m.Replace(".ToUpper()", ".ToUpperInvariant()"));
        // When culture="en-US" is already present, the globalization step is skipped.
        Dosya("web.config", m =>
        {
            if (!m.Contains("culture=\"en-US\""))
            {
                var g = Regex.Match(m, @"<globalization\b[^>]*>");
                // Substring(14) drops "<globalization". Any culture or uiCulture attributes are
                // removed from the rest, and the en-US pair is put first. For example,
                // <globalization requestEncoding="utf-8" culture="tr-TR"> becomes <globalization
                // culture="en-US" uiCulture="en-US" requestEncoding="utf-8">.
                m = g.Success
                    ? m.Remove(g.Index, g.Length).Insert(g.Index, "<globalization culture=\"en-US\" uiCulture=\"en-US\""
                        + Regex.Replace(g.Value.Substring(14), @"\s+(ui)?culture=""[^""]*""", "", RegexOptions.IgnoreCase))
                    : m.Replace("<system.web>", "<system.web>\r\n    <globalization culture=\"en-US\" uiCulture=\"en-US\" />");
            }
            // A closed tab drops its session within a minute (milliseconds).
            return m.Contains("\"ClientIdleTimeout\"")
                ? Regex.Replace(m, @"(key=""ClientIdleTimeout""\s+value="")0*("")", "${1}60000$2")
                : m.Replace("<appSettings>", "<appSettings>\r\n    <add key=\"ClientIdleTimeout\" value=\"60000\" />");
        });
        Dosya(Path.Combine("js", "config.js"), m =>
        {
            // Whatever value is set, these two settings are forced to AUTO and SCALE; a file
            // already using them comes out unchanged.
            m = Regex.Replace(m, @"(\bnetworkMode\s*=\s*)networkModeEnum\.\w+", "$1networkModeEnum.AUTO");
            return Regex.Replace(m, @"(\bbrowserResize\s*=\s*)browserResizeEnum\.\w+", "$1browserResizeEnum.SCALE");
        });

        foreach (var satir in gunluk) Ortak.Yaz("Yama: " + satir);
        try
        {
            Directory.CreateDirectory(veri);
            // Each result line is appended to the log in the data folder with a timestamp; a
            // failed log write only warns.
            File.AppendAllLines(Path.Combine(veri, "gecit-yama.log"), gunluk.Select(g => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {g}"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ortak.Uyari("gecit-yama.log yazilamadi: " + e.Message);
        }
    }

    /// <summary>
    /// applicationHost.config'te /Myrtille uygulamasını taşıyan sitenin https bağlantılarından
    /// bağlantı kabul eden ilk port; yoksa 0.
    /// </summary>
    public static int GecidinPortu(string inetsrvKlasoru)
    {
        XDocument x;
        // A missing, unreadable or malformed config gives 0 instead of an exception.
        try { x = XDocument.Load(Path.Combine(inetsrvKlasoru, "config", "applicationHost.config")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { return 0; }

        // Bindings are "ip:port:host", so "*:8443:" yields 8443 and an unparsable port yields 0.
        // Only sites holding a /Myrtille application count, trailing slash or not. The first https
        // port that Denetim.PortDinleniyor confirms is returned, or 0 when none is.
        return x.Descendants("site")
            .Where(site => site.Elements("application").Any(u =>
                ((string?)u.Attribute("path") ?? "").TrimEnd('/').Equals("/Myrtille", StringComparison.OrdinalIgnoreCase)))
            .SelectMany(site => site.Descendants("binding"))
            .Where(b => "https".Equals((string?)b.Attribute("protocol"), StringComparison.OrdinalIgnoreCase))
            .Select(b => ((string?)b.Attribute("bindingInformation") ?? "").Split(':'))
            .Select(p => p.Length > 1 && int.TryParse(p[1], out var n) ? n : 0)
            .FirstOrDefault(p => p > 0 && Denetim.PortDinleniyor(p));
    }
}
