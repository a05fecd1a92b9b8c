/*
 * Runs a fixed series of checks on the install, the settings file, the portal's TLS, the gateway,
 * the firewall, an end-to-end WebSocket handshake and one registry value. Each check reports
 * through Tamam, Uyari or Sorun. These print a line and append it to the shared _satirlar list,
 * and Uyari and Sorun also raise their counters. Calistir reads the settings once and passes the
 * parsed object and the portal port it yields into the later sections; the port Geciti finds is
 * passed to UctanUca. At the end the tails of two service logs are appended, and the whole list is
 * written to denetim.log.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvleBex.Kurulum;

/// <summary>
/// RD Web yolunun tamamini tek tek denetler ve sonucu ekrana ve veri klasorundeki
/// denetim.log dosyasina yazar.
/// </summary>
internal static class Denetim
{
    /// <summary>
    /// Report lines in the order they were produced, shared by every output helper and written out
    /// by Gunluge. The list is static and nothing here clears it, so a second Calistir in the same
    /// process would also contain the first run's lines.
    /// </summary>
    private static readonly List<string> _satirlar = [];
    /// <summary>
    /// Only Sorun and Uyari raise these. Both are used for the summary line, but only _sorun
    /// decides the exit code.
    /// </summary>
    private static int _sorun, _uyari;

    /// <summary>
    /// Returns 0 when no problem was recorded and 1 otherwise; warnings alone never make the exit
    /// code nonzero.
    /// </summary>
    public static int Calistir(Secenekler s)
    {
        var ayarYolu = Path.Combine(s.Veri, "ayarlar.json");
        // Parsed once and shared by all sections. It is null when the file is missing, unreadable,
        // not valid JSON or not a JSON object, and every section that takes it handles null.
        var ayar = AyariOku(ayarYolu);

        Baslik("Kurulum");
        Kurulumu(s);

        Baslik("Ayarlar");
        // A port of 0 means the settings could not be read, and Portali and UctanUca then skip
        // their network probes.
        var port = Ayarlari(ayarYolu, ayar);

        Baslik("Portal");
        Portali(port, ayar);

        Baslik("RD Web gecidi");
        var gecit = Geciti(ayar);

        Baslik("Disaridan erisim");
        DisaridanErisimi(port, ayar);

        Baslik("Uctan uca");
        // Depends on the two values produced above, so this section must stay after Ayarlari and
        // Geciti.
        UctanUca(port, gecit, ayar);

        Baslik("Sunucu ayarlari");
        Sunucuyu();

        Ortak.Yaz("");
        Ortak.Yaz(new string('-', 60));
        if (_sorun == 0 && _uyari == 0)
        {
            Ortak.Yaz("Her sey yolunda gorunuyor.");
        }
        else
        {
            Ortak.Yaz($"{_sorun} sorun, {_uyari} uyari.");
            Ortak.Yaz("Yukarida [SORUN] yazan satirlarin altindaki adimi uygulayin.");
        }

        // The log tails are added after the summary has been printed, so they never affect the
        // counters. Gunluge must come last because it writes out everything collected in the list.
        GunlukleriEkle(s.Veri);
        Gunluge(s.Veri);
        return _sorun == 0 ? 0 : 1;
    }

    private static void Kurulumu(Secenekler s)
    {
        // When the executable is missing the check stops here, and the service state is not
        // queried.
        var exe = Path.Combine(s.Hedef, "EldaTia.Servis.exe");
        if (!File.Exists(exe))
        {
            Sorun("Servis dosyasi yok: " + exe, "Kurulumu yeniden calistirin.");
            return;
        }
        Tamam("Program klasoru: " + s.Hedef);

        // A nonzero code is read as "not registered". Otherwise the output must contain RUNNING,
        // compared without case, so any other state is reported as not running.
        var (kod, cikti) = Ortak.Sc("query EldaTia");
        if (kod != 0)
        {
            Sorun("Servis kayitli degil.", "Kurulumu yeniden calistirin.");
            return;
        }
        if (!cikti.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            Sorun("Servis calismiyor.", "Baslatin:  sc start EldaTia");
            return;
        }
        Tamam("Servis calisiyor (EldaTia, surum " + Ortak.Surum + ")");
    }

    /// <returns>Dinlenecek port. 0: bilinmiyor.</returns>
    private static int Ayarlari(string yol, JsonObject? ayar)
    {
        // Returning 0 here is what makes the port-dependent sections skip their probes.
        if (ayar is null)
        {
            Sorun("Ayar dosyasi okunamadi: " + yol,
                "Dosya bozuksa silin ve kurulumu yeniden calistirin.");
            return 0;
        }
        Tamam("Ayar dosyasi: " + yol);

        // Comparing with `!= true` treats false, a missing key and a non-boolean value the same
        // way, because Bool returns null for the last two.
        if (Bool(ayar, "web_acik") != true)
        {
            Sorun("Portal kapali (web_acik).", "Konsoldaki Web sekmesinden acin.");
        }
        if (Bool(ayar, "web_tarayici") != true)
        {
            Sorun("Tarayicida calistirma kapali (web_tarayici).",
                "Kapaliyken uygulama .rdp dosyasi olarak iner. Konsoldaki Web sekmesinden acin.");
        }

        var ad = Metin(ayar, "web_sunucu_adi");
        if (string.IsNullOrWhiteSpace(ad))
        {
            Uyari("Dis adres bos (web_sunucu_adi).",
                "Disaridan baglanacaklar icin gerekli: sunucunun ADI yalniz ic agda cozulur. " +
                "Konsolda 'Dis adresi bul' dugmesi var.");
        }
        else
        {
            Tamam("Dis adres: " + ad);
        }

        // Only checks that a value is present; Portali checks the certificate the portal actually
        // serves.
        if (string.IsNullOrWhiteSpace(Metin(ayar, "web_sertifika")))
        {
            Sorun("Guvenilir sertifika takili degil (web_sertifika).",
                "Kendi imzali sertifikada tarayici sayfayi acar ama WebSocket'i REDDEDER: " +
                "portal acilir, uygulamalar acilmaz. Sunucuya ait bir ad icin sertifika alip " +
                "parmak izini konsola yazin.");
        }

        // When the key is missing or Sayi cannot read it as an int, the port falls back to 8443.
        var port = Sayi(ayar, "web_port") ?? 8443;
        Tamam($"Portal portu: {port}");
        return port;
    }

    private static void Portali(int port, JsonObject? ayar)
    {
        // A port of 0 comes from unreadable settings, so there is nothing to probe.
        if (port == 0) return;

        if (!PortDinleniyor(port))
        {
            Sorun($"{port} portu dinlenmiyor.",
                "Servis calisiyor ama portal acilamamis; servis.log dosyasina bakin.");
            return;
        }
        Tamam($"{port} portu dinleniyor.");

        // Baglanilan ad sertifikadaki ile ayni olmak ZORUNDA; asagidaki SNI bunu saglar.
        // Ad ayarda yoksa makinenin kendi adini deniyoruz.
        var ad = ayar is null ? "" : Metin(ayar, "web_sunucu_adi");
        // The result is used only as the TLS target name below; the connection itself always goes
        // to loopback.
        if (string.IsNullOrWhiteSpace(ad)) ad = Environment.MachineName;

        var (protokol, hatalar, konu) = TlsDurumu("127.0.0.1", port, ad);
        // A null protocol covers both a connect timeout and any handshake exception caught in
        // TlsDurumu.
        if (protokol is null)
        {
            Sorun("Portala TLS ile baglanilamadi.",
                "servis.log dosyasinda sertifika satirina bakin.");
            return;
        }

        // The probe offers h2 and http/1.1, so a server that picks h2 is caught here.
        if (protokol.Equals("h2", StringComparison.OrdinalIgnoreCase))
        {
            Sorun("Portal HTTP/2 sunuyor.",
                "Klasik WebSocket el sikismasi HTTP/2'de gecersiz; upgrade 101 yerine bos " +
                "200 doner ve uygulama acilmaz. Bu surumde dinleyici HTTP/1.1'e sabitlenmis " +
                "olmali - eski bir surum calisiyor olabilir.");
        }
        else
        {
            Tamam("TLS protokolu: " + protokol + " (WebSocket icin dogru)");
        }

        Tamam($"Sertifika: {konu}  (denenen ad: {ad})");

        // Only an exact None counts as trusted. A name mismatch alone is a warning. A combined
        // value such as RemoteCertificateNameMismatch | RemoteCertificateChainErrors fails both
        // equality tests and falls through to the problem below.
        if (hatalar == SslPolicyErrors.None)
        {
            Tamam("Sertifika guvenilir.");
            return;
        }
        if (hatalar == SslPolicyErrors.RemoteCertificateNameMismatch)
        {
            Uyari("Sertifika bu ada ait degil: " + ad,
                "Zincir saglam. Kullanicilar sertifikadaki adla girmeli; IP ya da baska bir " +
                "adla gelirlerse tarayici WebSocket'i reddeder ve uygulamalar acilmaz.");
            return;
        }
        Sorun($"Sertifika guvenilir degil ({hatalar}).",
            "Tarayici sayfayi acar ama AYNI adrese WebSocket baglantisini reddeder: portal " +
            "acilir, uygulamalar acilmaz ve hicbir yerde hata gorunmez. Sunucuya ait bir ad " +
            "icin gecerli sertifika alin.");
    }

    /// <summary>
    /// Returns the gateway port that answered, or 0 when the gateway is not installed or no port
    /// answered.
    /// </summary>
    private static int Geciti(JsonObject? ayar)
    {
        var klasor = GecitKlasoru();
        if (klasor is null)
        {
            Sorun("Gecit (Myrtille) kurulu degil.",
                "Uygulamalar tarayicida acilamaz; portal .rdp dosyasi indirir. Kurulumu yeniden " +
                "calistirin: gecit pakette geliyor. Kurulum denendi ve dustuyse sebebi " +
                "gecit-kurulum.log dosyasinda.");
            var kurulumGunlugu = Path.Combine(Ortak.VarsayilanVeri, "gecit-kurulum.log");
            // The installer log path is printed only if the file exists; it is not added to the
            // report list.
            if (File.Exists(kurulumGunlugu)) Ortak.Yaz("      MSI gunlugu: " + kurulumGunlugu);
            return 0;
        }
        Tamam("Gecit: " + klasor);

        // Each call looks for a marker substring with an ordinal, case-sensitive search; finding
        // it counts as the patch being applied.
        YamaDenetle(Path.Combine(klasor, "Default.aspx"),
            "ToUpperInvariant()", "Default.aspx yamasiz",
            "Turkce tarayicida baglanti durumu CONNECTiNG (noktali I) olarak basiliyor; istemci " +
            "ASCII CONNECTING bekliyor ve HIC kurulmuyor. Kurulumu yeniden calistirin.");
        YamaDenetle(Path.Combine(klasor, "web.config"),
            "culture=\"en-US\"", "web.config yamasiz",
            "Istek kulturu tarayicidan aliniyor. Kurulumu yeniden calistirin.");
        YamaDenetle(Path.Combine(klasor, "js", "config.js"),
            "networkModeEnum.AUTO", "config.js yamasiz",
            "Ag kipi AUTO degil; istemci WebSocket'i denemeyebilir. Kurulumu yeniden calistirin.",
            "config.js (ag kipi AUTO)");
        // The same file is checked a second time with a different marker. The label keeps the two
        // success lines apart, since both would otherwise show only the file name.
        YamaDenetle(Path.Combine(klasor, "js", "config.js"),
            "browserResizeEnum.SCALE", "ekran pencereye uymuyor",
            "Pencere buyutuldugunde uzak ekran ayni boyutta kaliyor ve yalnizca kaydirma " +
            "cubugu cikiyor. Kurulumu yeniden calistirin.",
            "config.js (ekran pencereye uyuyor)");

        // Checked separately because it reads a number from the file rather than just looking for
        // a marker.
        BostaDenetle(Path.Combine(klasor, "web.config"));

        // Both services must report RUNNING. Each one gets its own result line, so the counter can
        // rise by two here.
        foreach (var ad in new[] { "Myrtille.Services", "Myrtille.Admin.Services" })
        {
            var (kod, cikti) = Ortak.Sc("query \"" + ad + "\"");
            if (kod != 0 || !cikti.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                Sorun("Gecit servisi calismiyor: " + ad,
                    "Baslatin:  sc start \"" + ad + "\"");
            }
            else
            {
                Tamam("Gecit servisi calisiyor: " + ad);
            }
        }

        var gercek = GecidinPortu();
        // Becomes 0 when the settings are null or the key is missing. For example, a gateway
        // answering on 443 with no web_gecit_port in the settings is reported as a port mismatch,
        // 443 against 0.
        var hedeflenen = ayar is null ? 0 : Sayi(ayar, "web_gecit_port") ?? 0;
        // When nothing answered, this is reported whatever the setting says, so the mismatch
        // branch only runs with a real port.
        if (gercek == 0)
        {
            Sorun("Gecit hicbir https portunda cevap vermedi.",
                "IIS'te Myrtille sitesinin https baglantisi ve sertifikasi denetlenmeli. " +
                "Baglantisi yoksa ya da sertifikasi atanmamissa gecit hic sunulmuyor demektir; " +
                "portal ona ulasamaz.");
        }
        else if (gercek != hedeflenen)
        {
            Sorun($"Gecit portu tutmuyor: gercek {gercek}, ayar {hedeflenen}.",
                "Portal gecide ulasamaz; uygulama tiklaninca bos sayfa gelir. Kurulumu yeniden " +
                "calistirin, portu kendisi duzeltir.");
        }
        else
        {
            Tamam($"Gecit portu: {gercek} (ayarla ayni, cevap veriyor)");
        }
        return gercek;
    }

    private static void DisaridanErisimi(int port, JsonObject? ayar)
    {
        // Skipped entirely without settings, so the modem warning at the end is not emitted in
        // that case.
        if (ayar is null) return;

        // Kullanicinin yazacagi ad BU olmali.
        var ad = Metin(ayar, "web_sunucu_adi");
        if (string.IsNullOrWhiteSpace(ad))
        {
            Sorun("Dis adres bos (web_sunucu_adi).",
                "Disaridan gelen kullanici hicbir yere ulasamaz: her yerde sunucunun ADI " +
                "kullanilir ve o ad yalniz ic agda cozulur. Konsolda 'Dis adresi bul' dugmesiyle " +
                "doldurun.");
        }
        else
        {
            Tamam($"Kullanicilarin yazacagi adres: https://{ad}:{port}/");
        }

        var adres = Metin(ayar, "web_adres");
        // Metin returns "" for a missing key, so Equals is safe to call without a null check.
        if (adres.Equals("yerel", StringComparison.OrdinalIgnoreCase))
        {
            Sorun("Portal yalniz BU MAKINEDEN acilabilir (web_adres=yerel).",
                "Disaridan ve agdan hicbir kullanici baglanamaz; guvenlik duvarindaki kural da " +
                "bu yuzden silinir. Konsoldaki Web sekmesinde 'Kimler girebilsin' kutusunu " +
                "'Agdaki bilgisayarlardan girilebilsin' yapip kaydedin.");
        }

        var kapsam = Metin(ayar, "web_kapsam");
        // An empty scope produces no line at all; any other non-empty value is printed as it is.
        if (kapsam.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase))
        {
            Sorun("Guvenlik duvari kapsami yalniz yerel ag (web_kapsam=LocalSubnet).",
                "Disaridan gelen baglanti SESSIZCE dusuyor. Konsoldaki Web sekmesinden 'any' " +
                "yapin (ya da VPN aginizi yazin).");
        }
        else if (kapsam.Length > 0)
        {
            Tamam("Guvenlik duvari kapsami: " + kapsam);
        }

        // The rule is found by its exact display name. The output must contain "Rule Name" for the
        // rule to count as present.
        var (kod, cikti) = Ortak.Calistir("netsh.exe",
            "advfirewall firewall show rule name=\"EvleBex Web - web portali\"", 60000);
        if (kod != 0 || !cikti.Contains("Rule Name", StringComparison.OrdinalIgnoreCase))
        {
            Sorun("Guvenlik duvarinda portal kurali yok.",
                $"{port} portu disaridan kapali. " + (adres.Equals("yerel", StringComparison.OrdinalIgnoreCase)
                    ? "Sebep yukaridaki satir: web_adres=yerel iken portal kurali kendisi " +
                      "siliyor. Once onu duzeltin."
                    : "Servisi yeniden baslatin; kurali kendisi olusturur."));
        }
        else if (!cikti.Contains("Enabled:                              Yes", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(cikti, @"Etkin:\s+Evet", RegexOptions.IgnoreCase))
        {
            Uyari("Guvenlik duvari kurali kapali gorunuyor.",
                "Kurali etkinlestirin ya da servisi yeniden baslatin.");
        }
        else
        {
            Tamam($"Guvenlik duvari kurali var ve acik ({port}).");
        }

        // Recorded as a warning on every run with readable settings. Such a run therefore always
        // has at least one warning and never prints the all-clear line.
        Uyari($"Modemde {port} portu bu sunucuya yonlendirilmis olmali.",
            "Bunu sunucunun uzerinden olcemeyiz. Disaridan bir hattan " +
            $"https://{(string.IsNullOrWhiteSpace(ad) ? "<dis-adres>" : ad)}:{port}/ " +
            "adresini deneyin. Acilmiyorsa yonlendirme ya da ISS engeli vardir; gecit ve " +
            "sertifika bu durumda sucsuzdur.");
    }

    private static void UctanUca(int port, int gecitPort, JsonObject? ayar)
    {
        // Without a listening portal there is nothing to run the handshake against.
        if (port == 0 || !PortDinleniyor(port)) return;

        // Informational only: both branches report Tamam, and neither affects the counters.
        if (ayar is not null && Bool(ayar, "web_gecit_portaldan") == true)
        {
            Tamam("Gecit portalin kendi portundan sunuluyor (modemde tek port yeter).");
        }
        else
        {
            Tamam("Gecit kendi portundan sunuluyor (modemde iki port gerekir).");
        }

        // Codes from WebSocketDener: 101 means the upgrade succeeded, -1 means no session path was
        // found, 0 means no answer or an unparsable reply, and any other value is the HTTP status
        // that came back instead.
        var kod = WebSocketDener(port);
        switch (kod)
        {
            case 101:
                Tamam("WebSocket el sikismasi: 101 (goruntu akabilir)");
                break;
            case -1:
                Sorun("Gecide ulasilamadi (oturum acilamadi).",
                    "Portal gecide baglanamiyor. Gecit portu ve gecit servisleri satirlarini " +
                    "gozden gecirin.");
                break;
            case 0:
                Sorun("WebSocket denemesi cevapsiz kaldi.",
                    "Portal ya da gecit ulasilamiyor; yukaridaki satirlara bakin.");
                break;
            default:
                Sorun($"WebSocket el sikismasi 101 yerine {kod} dondu.",
                    "Uygulama acilmaz. Sertifika, HTTP surumu ve gecit portu satirlarini " +
                    "gozden gecirin.");
                break;
        }
    }

    private static void Sunucuyu()
    {
        try
        {
            using var anahtar = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Terminal Server");
            // The pattern matches only when the value exists and is stored as an int. A missing
            // key or value counts as the restriction being off.
            if (anahtar?.GetValue("fSingleSessionPerUser") is int kisit && kisit != 0)
            {
                Sorun("Kullanici basina tek oturum kisiti ACIK.",
                    "Sunucuda zaten oturumu olan kullanici uygulamayi tarayicida acamaz. " +
                    "Kurulumu yeniden calistirin; kisiti kaldirir.");
            }
            else
            {
                Tamam("Tek oturum kisiti kapali.");
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            Uyari("Tek oturum kisiti okunamadi.", "Yonetici olarak calistirin.");
        }
    }

    // ------------------------------------------------------------------ ölçme

    /// <summary>
    /// Porta TCP baglanabildigine bakar. Baglanti en fazla 3 saniye beklenir.
    /// </summary>
    internal static bool PortDinleniyor(int port)
    {
        try
        {
            using var istemci = new TcpClient();
            // Wait returns false on timeout, which is reported as not listening. A refused
            // connection surfaces as an AggregateException and is caught below.
            return istemci.ConnectAsync("127.0.0.1", port).Wait(3000);
        }
        catch (Exception ex) when (ex is SocketException or AggregateException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <returns>Protokol adi (h2, http/1.1), hata bayraklari ve sertifika adi.</returns>
    private static (string? protokol, SslPolicyErrors hatalar, string konu) TlsDurumu(
        string konak, int port, string ad)
    {
        try
        {
            using var istemci = new TcpClient();
            // A connect timeout returns the same tuple as a failure, and the caller looks only at
            // the null protocol.
            if (!istemci.ConnectAsync(konak, port).Wait(5000))
            {
                return (null, SslPolicyErrors.RemoteCertificateNotAvailable, "");
            }

            var hatalar = SslPolicyErrors.None;
            var konu = "";
            // The callback runs inside AuthenticateAsClient, so hatalar and konu are filled in
            // before they are read below. Returning true lets the handshake finish even with a bad
            // certificate, which is what makes the protocol and errors readable.
            using var akim = new SslStream(istemci.GetStream(), false,
                (_, sertifika, _, e) =>
                {
                    hatalar = e;
                    // Uses the simple name when the certificate object is an X509Certificate2, and
                    // otherwise falls back to the raw Subject string.
                    konu = sertifika is X509Certificate2 c
                        ? c.GetNameInfo(X509NameType.SimpleName, false)
                        : sertifika?.Subject ?? "";
                    return true; // Burada REDDETMIYORUZ; hatalari yukarida kendimiz yorumluyoruz.
                });

            akim.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = ad,
                ApplicationProtocols = [SslApplicationProtocol.Http2, SslApplicationProtocol.Http11],
            });

            var protokol = akim.NegotiatedApplicationProtocol.ToString();
            // An empty negotiated protocol, meaning the server did no ALPN, is reported as
            // http/1.1.
            return (string.IsNullOrEmpty(protokol) ? "http/1.1" : protokol, hatalar, konu);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException
            or IOException or System.Security.Authentication.AuthenticationException
            or AggregateException or ObjectDisposedException)
        {
            return (null, SslPolicyErrors.RemoteCertificateNotAvailable, "");
        }
    }

    /// <summary>
    /// Portal yonlendirmesinden (S(...)) oturum yolunu alir.
    /// </summary>
    private static string OturumYolu(int port)
    {
        // Requests the gateway path without following redirects and accepts any certificate,
        // because only the Location header of the first response is wanted.
        try
        {
            using var yardimci = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
            };
            using var istemci = new HttpClient(yardimci) { Timeout = TimeSpan.FromSeconds(10) };
            using var yanit = istemci.GetAsync($"https://127.0.0.1:{port}/Myrtille/").GetAwaiter().GetResult();
            var hedef = yanit.Headers.Location?.ToString() ?? "";
            // Example: a Location of "/Myrtille/(S(abc123))/Default.aspx" gives baslangic at "(S("
            // and bitis at the following "))". The slice runs to bitis + 2, so it yields
            // "(S(abc123))". A missing header or missing markers yields "".
            var baslangic = hedef.IndexOf("(S(", StringComparison.Ordinal);
            var bitis = baslangic < 0 ? -1 : hedef.IndexOf("))", baslangic, StringComparison.Ordinal);
            return baslangic < 0 || bitis <= baslangic ? "" : hedef[baslangic..(bitis + 2)];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or AggregateException)
        {
            return "";
        }
    }

    private static int WebSocketDener(int port)
    {
        var yol = OturumYolu(port);
        // With no session path the request below could not be built, so this returns -1 before
        // opening any socket.
        if (yol.Length == 0) return -1;

        try
        {
            using var istemci = new TcpClient();
            if (!istemci.ConnectAsync("127.0.0.1", port).Wait(5000)) return 0;

            // The certificate is ignored, and only HTTP/1.1 is offered because the upgrade
            // handshake below is written as an HTTP/1.1 request.
            using var akim = new SslStream(istemci.GetStream(), false, (_, _, _, _) => true);
            akim.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = "127.0.0.1",
                ApplicationProtocols = [SslApplicationProtocol.Http11],
            });

            // The upgrade request is written by hand with a fixed key. Only the status line of the
            // reply is examined, so the accept header is never checked.
            var istek = $"GET /Myrtille/{yol}/handlers/SocketHandler.ashx HTTP/1.1\r\n" +
                        $"Host: 127.0.0.1:{port}\r\n" +
                        "Connection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\n" +
                        "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n";
            var bayt = Encoding.ASCII.GetBytes(istek);
            akim.Write(bayt, 0, bayt.Length);
            akim.Flush();

            // A read that times out throws IOException, which the catch below turns into 0.
            akim.ReadTimeout = 8000;
            var alinan = new byte[256];
            // A single read of at most 256 bytes is expected to contain the status line.
            var n = akim.Read(alinan, 0, alinan.Length);
            if (n <= 0) return 0;
            // Example: "HTTP/1.1 101 Switching Protocols\r\n..." is cut at the first '\r' and
            // split on spaces into ["HTTP/1.1", "101", ...], so element 1 parses to 101.
            var satir = Encoding.ASCII.GetString(alinan, 0, n).Split('\r')[0].Split(' ');
            return satir.Length > 1 && int.TryParse(satir[1], out var kod) ? kod : 0;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException
            or System.Security.Authentication.AuthenticationException
            or AggregateException or ObjectDisposedException)
        {
            return 0;
        }
    }

    private static void BostaDenetle(string yol)
    {
        try
        {
            if (!File.Exists(yol))
            {
                Sorun("Gecidin web.config dosyasi yok.", "Kurulumu yeniden calistirin.");
                return;
            }
            var metin = File.ReadAllText(yol);
            // ClientIdleTimeout MILISANIYE cinsinden.
            var anahtar = metin.IndexOf("ClientIdleTimeout", StringComparison.Ordinal);
            if (anahtar >= 0 && Deger(metin, anahtar) is { } ms)
            {
                // Zero or less is a problem. Otherwise seconds come from integer division, so
                // 60000 shows as 60 and 1500 shows as 1.
                if (ms <= 0)
                {
                    Sorun("Sekme kapaninca oturum dusmuyor (ClientIdleTimeout=0).",
                        "Kullanici sekmeyi kapattiginda uygulamanin oturumu sunucuda ETKIN " +
                        "kaliyor ve birikiyor. Kurulumu yeniden calistirin; degeri 60000 (1 dk) yapar.");
                }
                else
                {
                    Tamam($"Sekme kapaninca oturum dusuyor ({ms / 1000} sn).");
                }
                return;
            }
            // Reached when the key is absent or its value is not an integer.
            Sorun("Gecitte ClientIdleTimeout okunamadi.",
                "Sekme kapandiginda oturumun dusup dusmedigi bilinmiyor. Kurulumu yeniden calistirin.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Sorun("Gecidin web.config dosyasi okunamadi: " + ex.Message, "Kurulumu yonetici olarak calistirin.");
        }
    }

    /// <summary>
    /// Example: for ClientIdleTimeout" value="60000", bas moves past value=" and bit is the next
    /// quote, so "60000" parses to 60000. An empty value="" gives bit == bas and returns null.
    /// </summary>
    private static int? Deger(string metin, int anahtarYeri)
    {
        var bas = metin.IndexOf("value=\"", anahtarYeri, StringComparison.Ordinal);
        if (bas < 0) return null;
        bas += "value=\"".Length;
        var bit = metin.IndexOf('"', bas);
        return bit > bas && int.TryParse(metin[bas..bit], out var n) ? n : null;
    }

    private static void YamaDenetle(string yol, string aranan, string sorun, string yapilacak,
        string? etiket = null)
    {
        try
        {
            // A missing file is treated the same as an unpatched one and reported as a problem.
            // Only read errors are downgraded to a warning.
            if (File.Exists(yol) && File.ReadAllText(yol).Contains(aranan, StringComparison.Ordinal))
            {
                Tamam("Yama uygulanmis: " + (etiket ?? Path.GetFileName(yol)));
                return;
            }
            Sorun(sorun, yapilacak);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Uyari(Path.GetFileName(yol) + " okunamadi.", ex.Message);
        }
    }

    internal static string? GecitKlasoru()
    {
        // The x86 folder is checked first, so when both roots contain the gateway the x86 copy
        // wins.
        foreach (var kok in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        })
        {
            // GetFolderPath returns an empty string for a folder that does not exist on the
            // machine, so that root is skipped.
            if (kok.Length == 0) continue;
            var aday = Path.Combine(kok, "Myrtille");
            if (File.Exists(Path.Combine(aday, "Default.aspx"))) return aday;
        }
        return null;
    }

    internal static int GecidinPortu()
        => Kurulum.GecidinPortu(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "system32", "inetsrv"));

    internal static JsonObject? AyariOku(string yol)
    {
        try
        {
            // The `as JsonObject` cast turns a valid file whose root is an array or a scalar into
            // null, just like a missing file.
            return File.Exists(yol) ? JsonNode.Parse(File.ReadAllText(yol)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool? Bool(JsonObject a, string ad)
    {
        // A missing key gives null through ?. and a value of the wrong type throws and is caught,
        // so callers see null in both cases. Sayi and Metin follow the same rule, and Metin
        // returns "" instead of null.
        try { return a[ad]?.GetValue<bool>(); } catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
    }

    private static int? Sayi(JsonObject a, string ad)
    {
        try { return a[ad]?.GetValue<int>(); } catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
    }

    private static string Metin(JsonObject a, string ad)
    {
        try { return a[ad]?.GetValue<string>() ?? ""; } catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return ""; }
    }

    // ------------------------------------------------------------------ çıktı

    private static void Baslik(string metin)
    {
        // Adds a blank line and a framed heading to the report so sections stay apart in the log
        // file.
        Ortak.Adim(metin);
        _satirlar.Add("");
        _satirlar.Add("== " + metin + " ==");
    }

    private static void Tamam(string metin)
    {
        // Success lines are printed and logged but not counted.
        Ortak.Yaz("  [ TAMAM ]  " + metin);
        _satirlar.Add("  [ TAMAM ]  " + metin);
    }

    private static void Uyari(string metin, string yapilacak)
    {
        // Each warning adds two report lines, the finding and the step to take, both with the same
        // indentation as on screen.
        _uyari++;
        Ortak.Uyari("  [ UYARI ]  " + metin);
        Ortak.Yaz("             -> " + yapilacak);
        _satirlar.Add("  [ UYARI ]  " + metin);
        _satirlar.Add("             -> " + yapilacak);
    }

    private static void Sorun(string metin, string yapilacak)
    {
        // Every problem makes Calistir return 1.
        _sorun++;
        Ortak.Hata("  [ SORUN ]  " + metin);
        Ortak.Yaz("             -> " + yapilacak);
        _satirlar.Add("  [ SORUN ]  " + metin);
        _satirlar.Add("             -> " + yapilacak);
    }

    /// <summary>
    /// Servis gunluklerinin son satirlarini denetim raporunun sonuna ekler.
    /// </summary>
    private static void GunlukleriEkle(string veri)
    {
        // Adds a heading, then at most `satir` lines from the end of the file. Example: a 300-line
        // file with satir 120 gives bas 180 and "(son 120 satir, toplam 300)"; a 50-line file
        // gives bas 0 and all 50 lines.
        void Ekle(string yol, int satir, string anlat)
        {
            _satirlar.Add("");
            _satirlar.Add("== " + anlat + " ==");
            try
            {
                if (!File.Exists(yol)) { _satirlar.Add("  (dosya yok)"); return; }
                var hepsi = File.ReadAllLines(yol);
                var bas = Math.Max(0, hepsi.Length - satir);
                _satirlar.Add($"  (son {hepsi.Length - bas} satir, toplam {hepsi.Length})");
                _satirlar.AddRange(hepsi[bas..]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _satirlar.Add("  (okunamadi: " + ex.Message + ")");
            }
        }

        Ekle(Path.Combine(veri, "servis.log"), 120,
            "servis.log (portal: girisler, gecide giden istekler, tarayicinin bildirdigi durum)");
        Ekle(Path.Combine(veri, "gecit-yama.log"), 40, "gecit-yama.log (kurulumun gecide yaptiklari)");
    }

    private static void Gunluge(string veri)
    {
        var yol = Path.Combine(veri, "denetim.log");
        try
        {
            // Creates the data folder first so the report can be written on a machine where it
            // does not exist yet. WriteAllText replaces any earlier report.
            Directory.CreateDirectory(veri);
            File.WriteAllText(yol, $"EvleBex Web denetimi - {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} " +
                $"- surum {Ortak.Surum} - {Environment.MachineName}" + Environment.NewLine +
                string.Join(Environment.NewLine, _satirlar) + Environment.NewLine);
            Ortak.Yaz("");
            Ortak.Yaz("Rapor: " + yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write failure only prints a warning through Ortak and does not touch the counters,
            // so the exit code stays as it was.
            Ortak.Uyari("Rapor yazilamadi: " + ex.Message);
        }
    }
}
