/*
 * Runs the portal: a Kestrel HTTPS server on the configured port, an optional YARP reverse proxy
 * that serves the browser gateway on the same port, header, logging and gateway-access middleware,
 * the route table, and firewall rules for the portal and gateway ports. CalistirAsync runs until
 * its token is cancelled, alongside a loop that each minute closes sessions KopukKalanlar reports.
 * Middleware order matters: Basliklar runs first for every response, then the optional gateway
 * logger, then GecitKapisi, which lets only sessions with finished enrolment reach the proxy.
 * Sessions, the enrolment cache, tab tracking and the file gate are created once in the
 * constructor and shared by all request handlers.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Primitives;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Web;

namespace EvleBex.Servis;

/// <summary>
/// EvleBex uygulamalarini tarayicidan erisilebilir kilan portal.
/// </summary>
internal sealed partial class WebPortali
{
    /// <summary>Oturum anahtari cerezi.</summary>
    private const string Cerez = "evlebex_portal";

    /// <summary>Kayit asamasindaki oturumlarin kurulum bilgisi.</summary>
    private readonly Dictionary<string, KurulumBilgisi> _kayitlar;
    /// <summary>
    /// Guards _kayitlar, which concurrent requests read and write.
    /// </summary>
    private readonly object _kayitKilidi;

    /// <summary>Sekme hangi oturuma ait?</summary>
    private readonly PortalOturumIzi _oturumIzi;

    /// <summary>Sekmelere indirilecek dosyalar.</summary>
    private readonly DosyaKapisi _dosyaKapisi;

    /// <summary>
    /// Startup settings: used for server setup and returned by Guncel when the file cannot be read.
    /// </summary>
    private Ayarlar _ayar;
    private Gunluk _gunluk;
    private string _ayarYolu;

    /// <summary>Acik oturumlar ve bunlarin zaman asimi.</summary>
    private readonly WebOturumlari _oturumlar;

    /// <summary>Basarisiz denemeler; cok dusen engeller.</summary>
    private readonly GirisKisitlayici _girisSiniri;

    public WebPortali(Ayarlar ayar, Gunluk gunluk, string ayarYolu)
    {
        _ayar = ayar;
        _gunluk = gunluk;
        _ayarYolu = ayarYolu;
        // The session timeout is taken once from the startup settings.
        _oturumlar = new WebOturumlari(_ayar.WebOturumDakika);
        _girisSiniri = new GirisKisitlayici();
        _kayitlar = new();
        _kayitKilidi = new();
        _oturumIzi = new();
        _dosyaKapisi = new();
    }

    /// <summary>
    /// Web sunucu + tarayici gecidini arka planda calistirir.
    ///
    /// <paramref name="durdur"/> iptal edildiginde her sey duruyor
    /// (servis kapatma); diger hatalar gunluge yazilip cikiliyor.
    /// </summary>
    public async Task CalistirAsync(CancellationToken durdur)
    {
        // With the portal off, both the portal and the gateway firewall rules are closed before
        // returning.
        if (!_ayar.WebAcik)
        {
            _gunluk.Yaz("Web portali kapali (ayarlar.json > web_acik).");
            PortalDuvari.Kapat(_gunluk.Yaz);
            PortalDuvari.GecitKapat(_gunluk.Yaz);
            return;
        }

        try
        {
            // Without a certificate no listener is started at all; the portal serves HTTPS only.
            X509Certificate2? sertifika = WebSertifikasi.Bul(_ayar, _gunluk.Yaz);
            if (sertifika == null)
            {
                _gunluk.Yaz("Web portali acilamadi: sertifika hazirlanamadi.");
                return;
            }

            WebApplicationBuilder kurucu =
                WebApplication.CreateBuilder();
            kurucu.Logging.ClearProviders();

            kurucu.WebHost.ConfigureKestrel(k =>
            {
                // "yerel" binds to loopback only, any other value to all interfaces; both listen
                // with HTTP/1.1 and the same certificate.
                if (_ayar.WebAdres.Equals("yerel",
                        StringComparison.
                        OrdinalIgnoreCase))
                    k.ListenLocalhost(_ayar.WebPort, o =>
                    {
                        o.Protocols = HttpProtocols.Http1;
                        o.UseHttps(sertifika);
                    });
                else
                    k.ListenAnyIP(_ayar.WebPort, o =>
                    {
                        o.Protocols = HttpProtocols.Http1;
                        o.UseHttps(sertifika);
                    });
                k.AddServerHeader = false;
            });

            // The proxy must be registered before Build; its result decides whether proxy
            // middleware and routes are added after it.
            bool gecitKuruldu = VekilKur(kurucu);
            WebApplication uygulama = kurucu.Build();
            // Added first so every response, including proxied and rejected gateway requests, gets
            // the security headers.
            uygulama.Use(Basliklar);
            if (gecitKuruldu)
            {
                if (_ayar.WebAyrinti)
                    uygulama.Use(GecitIzleyici);
                // GecitKapisi sits before MapReverseProxy so requests without an enrolled session
                // are stopped before being forwarded.
                uygulama.Use(GecitKapisi);
                uygulama.MapReverseProxy();
            }
            Yollar(uygulama);

            // The portal's inbound rule follows the bind choice: loopback-only needs none, so it
            // is closed.
            if (!_ayar.WebAdres.Equals("yerel",
                    StringComparison.OrdinalIgnoreCase))
                PortalDuvari.Ac(_ayar.WebPort, _gunluk.Yaz,
                    _ayar.WebKapsam);
            else
                PortalDuvari.Kapat(_gunluk.Yaz);

            GecidiHazirla();

            // Certificate name, source, expiry in dd.MM.yyyy and trust are logged at startup, plus
            // any warning.
            Sertifika.Bilgi? bilgi = Sertifika.Bak(_ayar);
            if (bilgi != null)
            {
                _gunluk.Yaz($"Web: sertifika {bilgi.Ad} " +
                       $"({bilgi.Kaynak}), bitis {bilgi.Bitis:dd.MM.yyyy}, " +
                       (bilgi.Guvenilir
                           ? "guvenilir."
                           : "GUVENILIR DEGIL."));
                string? uyari = Sertifika.Uyari(bilgi);
                if (uyari != null) _gunluk.Yaz("UYARI: " + uyari);
            }
            _gunluk.Yaz($"Web portali acildi: {_ayar.WebPort} portu, " +
                   (_ayar.WebAdres.Equals("yerel",
                       StringComparison.OrdinalIgnoreCase)
                       ? "yalniz bu makine"
                       : "butun ag arayuzleri"));

            using CancellationTokenSource tarayiciTemizlik =
                CancellationTokenSource.CreateLinkedTokenSource(durdur);
            // The linked token stops the sweep on shutdown and also when RunAsync ends for another
            // reason; finally waits for the loop before leaving.
            Task temizlik = SupurgeDongusuAsync(tarayiciTemizlik.Token);
            try
            {
                await uygulama.RunAsync(durdur).ConfigureAwait(false);
            }
            finally
            {
                await tarayiciTemizlik.CancelAsync().ConfigureAwait(false);
                await temizlik.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Servis kapatildi.
        }
        catch (Exception hata)
        {
            // Any other startup or runtime error is logged and the method returns, so the service
            // keeps running without a portal.
            _gunluk.Yaz("Web portali durdu: " + hata.GetType().Name +
                   ": " + hata.Message);
        }
    }


    private async Task SupurgeDongusuAsync(CancellationToken durdur)
    {
        // Two-minute allowance handed to KopukKalanlar, while the loop itself wakes once a minute.
        TimeSpan sabir = TimeSpan.FromMinutes(2);
        try
        {
            while (!durdur.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMinutes(1), durdur)
                    .ConfigureAwait(false);
                try
                {
                    // Checked every round, so switching WebSekmeKapaninca takes effect within a
                    // minute without restart.
                    if (!Guncel().WebSekmeKapaninca) continue;
                    IReadOnlyList<OturumBilgisi> oturumlar =
                        OturumServisi.Listele();
                    foreach (uint kapanan in _oturumIzi.KopukKalanlar(
                                 oturumlar, sabir))
                    {
                        // Only sessions Kapat reports as closed are logged.
                        if (OturumServisi.Kapat(kapanan))
                            _gunluk.Yaz(
                                $"Portal: kopuk kalan oturum #{kapanan} kapatildi " +
                                "(sekme kapanma haberi gelmemis).");
                    }
                }
                catch (Exception hata)
                {
                    // An error in one round is logged and the loop goes on to the next minute.
                    _gunluk.Yaz("Portal: oturum supurgesi: " +
                           hata.GetType().Name + ": " + hata.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Portalla birlikte durur.
        }
    }

    /// <summary>
    /// Gecidi portalin kendi portundan sunacak ters vekili kurar.
    /// </summary>
    private bool VekilKur(WebApplicationBuilder kurucu)
    {
        // Used only when browser mode is on and the gateway is to be served through the portal
        // port.
        if (!_ayar.WebTarayici || !_ayar.WebGecitPortaldan) return false;

        string? adres = TarayiciGecidi.Coz(_ayar.WebGecitAdresi, "127.0.0.1",
            "", _ayar.WebGecitPort, _ayar.WebGecitYol);
        if (adres == null || !Uri.TryCreate(adres, UriKind.Absolute,
                out Uri? kaynak))
        {
            _gunluk.Yaz("Web: gecidin adresi cozulemedi; vekil kurulmadi.");
            return false;
        }

        // The trailing slash is removed: if Yol returns "/gw/", the routes become "/gw/{**kalan}"
        // and "/gw".
        string yol = TarayiciGecidi.Yol(_ayar.WebGecitYol).TrimEnd('/');

        // Two routes, the bare prefix and a catch-all below it, both go to the single "gecit"
        // cluster.
        Yarp.ReverseProxy.Configuration.RouteConfig[] yonlendirmeler =
        [
            new()
            {
                RouteId = "gecit",
                ClusterId = "gecit",
                Match = new() { Path = yol + "/{**kalan}" }
            },
            new()
            {
                RouteId = "gecit-kok",
                ClusterId = "gecit",
                Match = new() { Path = yol }
            }
        ];

        Yarp.ReverseProxy.Configuration.ClusterConfig[] hedefler =
        [
            new()
            {
                // Only scheme, host and port of the resolved address are kept; YARP forwards the
                // request path unchanged.
                ClusterId = "gecit",
                Destinations =
                    new Dictionary
                        <string, Yarp.ReverseProxy.Configuration.
                            DestinationConfig>
                    {
                        ["gecit"] = new()
                        {
                            Address = kaynak.GetLeftPart(
                                UriPartial.Authority)
                        }
                    },
                HttpClient = new()
                {
                    DangerousAcceptAnyServerCertificate = true
                }
            }
        ];

        kurucu.Services.AddReverseProxy()
            .LoadFromMemory(yonlendirmeler, hedefler);
        _gunluk.Yaz($"Web: gecit portalin portundan sunulacak " +
               $"({yol}/ -> {kaynak.GetLeftPart(UriPartial.Authority)}).");
        return true;
    }

    /// <summary>Gecit servislerini ve gecidin guvenlik duvari kuralini hazirlar.</summary>
    private void GecidiHazirla()
    {
        if (!_ayar.WebTarayici)
        {
            PortalDuvari.GecitKapat(_gunluk.Yaz);
            return;
        }

        // Missing gateway services are only logged; installed but stopped ones are started.
        if (!GecitServisi.Kurulu)
        {
            _gunluk.Yaz("Gecit servisleri kurulu degil; uygulamalar baglanti dosyasiyla acilacak.");
        }
        else if (!GecitServisi.Calisiyor)
        {
            _gunluk.Yaz("Gecit servisleri durmus; baslatiliyor.");
            GecitServisi.Baslat(_gunluk.Yaz);
        }

        // The gateway port is closed in the firewall when served through the portal, when the
        // portal is loopback-only, or when the port lies outside 1 to 65535; otherwise it is
        // opened with the portal's scope.
        bool kapatilmali = _ayar.WebGecitPortaldan
                           || _ayar.WebAdres.Equals("yerel", StringComparison.OrdinalIgnoreCase)
                           || _ayar.WebGecitPort < 1
                           || _ayar.WebGecitPort > 65535;
        if (kapatilmali)
        {
            PortalDuvari.GecitKapat(_gunluk.Yaz);
            return;
        }
        PortalDuvari.GecitAc(_ayar.WebGecitPort, _gunluk.Yaz, _ayar.WebKapsam);
    }

    /// <summary>
    /// Gateway path prefix from the startup settings, shared by all three middleware checks.
    /// </summary>
    private string GecitYolu =>
        TarayiciGecidi.Yol(_ayar.WebGecitYol).TrimEnd('/');

    /// <summary>Gecide yalniz kaydi tamam oturumlarin istekleri gecer.</summary>
    private async Task GecitKapisi(HttpContext b, Func<Task> sonraki)
    {
        if (!TarayiciGecidi.YolaAit(b.Request.Path.Value, GecitYolu))
        {
            await sonraki().ConfigureAwait(false);
            return;
        }

        WebOturumlari.Oturum? oturum = _oturumlar.Bul(b.Request.Cookies[Cerez]);
        // Gateway requests pass only with a session that has finished enrolment.
        if (oturum != null && !oturum.KayitBekliyor)
        {
            await sonraki().ConfigureAwait(false);
            return;
        }

        _gunluk.Yaz($"Gecit: oturumsuz istek reddedildi ({b.Connection.RemoteIpAddress}) " +
                    $"{b.Request.Path.Value}");
        // Browser page loads, GET with text/html in Accept, are sent to sign-in; other requests
        // get a bare 401.
        if (HttpMethods.IsGet(b.Request.Method)
            && b.Request.Headers.Accept.ToString()
                .Contains("text/html", StringComparison.OrdinalIgnoreCase))
        {
            b.Response.Redirect("/");
            return;
        }
        b.Response.StatusCode = 401;
    }

    /// <summary>Her yanita guvenlik basliklarini ekler.</summary>
    private async Task Basliklar(HttpContext b, Func<Task> sonraki)
    {
        IHeaderDictionary basliklar = b.Response.Headers;
        // HSTS for one year, 31536000 seconds.
        basliklar["Strict-Transport-Security"] = "max-age=31536000";
        basliklar["X-Content-Type-Options"] = "nosniff";
        basliklar["X-Frame-Options"] = "SAMEORIGIN";
        basliklar["Referrer-Policy"] = "same-origin";
        // The CSP is left off gateway paths so proxied pages are not limited by it; portal pages
        // allow data: images for the QR code and wss: connections.
        if (!TarayiciGecidi.YolaAit(b.Request.Path.Value, GecitYolu))
            basliklar["Content-Security-Policy"] =
                "default-src 'self'; img-src 'self' data:; script-src 'self' 'unsafe-inline'; " +
                "style-src 'self' 'unsafe-inline'; connect-src 'self' wss:; frame-src 'self'; " +
                "frame-ancestors 'self'; base-uri 'none'; form-action 'self'";
        await sonraki().ConfigureAwait(false);
    }

    /// <summary>Gecide giden sayfa isteklerini ayrintili gunluge yazar.</summary>
    private async Task GecitIzleyici(HttpContext b, Func<Task> sonraki)
    {
        string yol = b.Request.Path.Value ?? "";
        if (!TarayiciGecidi.YolaAit(yol, GecitYolu))
        {
            await sonraki().ConfigureAwait(false);
            return;
        }

        // Polling and input endpoints are passed through unlogged so only page loads reach the
        // log.
        bool surekliIstek =
            yol.Contains("LongPollingHandler", StringComparison.OrdinalIgnoreCase)
            || yol.Contains("EventSourceHandler", StringComparison.OrdinalIgnoreCase)
            || yol.EndsWith("GetUpdate.aspx", StringComparison.OrdinalIgnoreCase)
            || yol.EndsWith("SendInputs.aspx", StringComparison.OrdinalIgnoreCase);
        // Only paths ending in "/", .aspx or .ashx count as pages.
        bool sayfa = yol.EndsWith('/')
                     || yol.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
                     || yol.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase);
        if (surekliIstek || !sayfa)
        {
            await sonraki().ConfigureAwait(false);
            return;
        }

        string sorgu = b.Request.QueryString.Value ?? "";
        // The passwordHash value is replaced up to the next "&": "?a=1&passwordHash=XYZ&b=2" is
        // logged as "?a=1&passwordHash=(var)&b=2".
        int ozetYeri = sorgu.IndexOf("passwordHash=", StringComparison.OrdinalIgnoreCase);
        if (ozetYeri >= 0)
        {
            int son = sorgu.IndexOf('&', ozetYeri);
            sorgu = sorgu.Substring(0, ozetYeri) + "passwordHash=(var)" +
                    (son >= 0 ? sorgu.Substring(son) : "");
        }

        string gonderilen = "";
        if (HttpMethods.IsPost(b.Request.Method) && b.Request.HasFormContentType)
        {
            try
            {
                // Buffering lets the form be read here and the body rewound to 0, so the proxy
                // still forwards the full body.
                b.Request.EnableBuffering();
                IFormCollection form = await b.Request.ReadFormAsync().ConfigureAwait(false);
                b.Request.Body.Position = 0;
                // Password fields are left out and other values go through Kirp; for passwordHash
                // only its length is logged.
                string alanlar = string.Join(", ", form
                    .Where(a => a.Key != "passwordHash" && a.Key != "password")
                    .Select(a => a.Key + "=" + Kirp(a.Value.ToString())));
                string ozet = !form.ContainsKey("passwordHash")
                    ? ", passwordHash YOK"
                    : ", passwordHash=(" + form["passwordHash"].ToString().Length + " karakter)";
                gonderilen = " [" + alanlar + ozet + "]";
            }
            catch (Exception hata)
            {
                gonderilen = " [form okunamadi: " + hata.GetType().Name + "]";
            }
        }

        // The timing covers the rest of the pipeline, including the proxied call; status and
        // Location are read after it returns.
        DateTimeOffset baslangic = DateTimeOffset.Now;
        await sonraki().ConfigureAwait(false);
        StringValues yonlendirme = b.Response.Headers.Location;
        _gunluk.Yaz($"Gecit: {b.Connection.RemoteIpAddress} {b.Request.Method} {yol}{sorgu}{gonderilen} " +
                    $"-> {b.Response.StatusCode}" +
                    (yonlendirme.Count > 0 ? " -> " + yonlendirme.ToString() : "") +
                    $" ({(DateTimeOffset.Now - baslangic).TotalMilliseconds:0} ms)");
    }

    /// <summary>
    /// Removes line breaks and keeps at most 40 characters: a 50-character value becomes its first
    /// 40 characters plus an ellipsis.
    /// </summary>
    private static string Kirp(string deger)
    {
        string temiz = (deger ?? "").Replace("\r", "").Replace("\n", "");
        if (temiz.Length > 40)
            return temiz.Substring(0, 40) + "…";
        return temiz;
    }

    /// <summary>
    /// Portala sertifikadaki addan baska bir adresle gelindiyse dogru adresi verir.
    /// </summary>
    private string? AdresUyarisi(HttpContext b)
    {
        // No configured server name means no hint.
        string dogruAd = (Guncel().WebSunucuAdi ?? "").Trim();
        if (dogruAd.Length == 0)
            return null;

        string gelinen = b.Request.Host.Host;
        if (gelinen.Equals(dogruAd, StringComparison.OrdinalIgnoreCase))
            return null;
        // Loopback hosts are exempt from the hint.
        if (gelinen == "localhost" || gelinen == "127.0.0.1" || gelinen == "::1")
            return null;

        int port = b.Request.Host.Port ?? _ayar.WebPort;
        _gunluk.Yaz($"Portal: yanlis adresten gelindi ({gelinen}); dogrusu {dogruAd}. " +
                    "Sertifika ada ait oldugu icin uygulamalar bu adresle acilmaz.");
        return $"https://{dogruAd}:{port}/";
    }

    /// <summary>
    /// Chooses the language from Accept-Language, passing the settings' DilKodu along.
    /// </summary>
    private string IstekDili(HttpContext b, Ayarlar? a = null) =>
        Dil.Tarayicidan(b.Request.Headers.AcceptLanguage.ToString(),
            (a ?? Guncel()).DilKodu);

    /// <summary>Ayarlari diskten tazeler; okunamazsa acilistakiler kullanilir.</summary>
    private Ayarlar Guncel()
    {
        // The file is read on every call, so two calls within one request can return different
        // values.
        try
        {
            return Ayarlar.Oku(_ayarYolu);
        }
        catch (Exception hata)
        {
            _gunluk.Yaz("Portal: ayar okunamadi: " + hata.GetType().Name + ": " + hata.Message);
            return _ayar;
        }
    }

    /// <summary>
    /// GET "/" serves both the sign-in page and the app list; the Delegate casts keep the async
    /// handlers from binding to the RequestDelegate overload, under which their returned IResult
    /// would not be executed.
    /// </summary>
    private void Yollar(WebApplication uygulama)
    {
        uygulama.MapGet("/", Liste);
        uygulama.MapPost("/giris", (Delegate)Giris);
        uygulama.MapGet("/kayit", KayitGoster);
        uygulama.MapPost("/kayit", (Delegate)KayitTamamla);
        uygulama.MapPost("/gecit-durum", (Delegate)GecitDurumu);
        uygulama.MapPost("/oturum-birak", (Delegate)OturumBirak);
        uygulama.MapGet("/dosya-var", DosyaVar);
        uygulama.MapGet("/dosya-al", DosyaAl);
        uygulama.MapPost("/cikis", Cikis);
        uygulama.MapGet("/ac/{takma}", UygulamaAc);
    }
}
