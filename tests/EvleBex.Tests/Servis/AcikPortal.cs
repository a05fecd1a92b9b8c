using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;
using EvleBex.Servis;

namespace EvleBex.Tests.Servis;

/// <summary>
/// Bos bir yerel portta, kendi veri klasoru ve ayar dosyasiyla gercek portal (WebPortali); kendi
/// imzali sertifikasini kabul eden, cerezi elle tasiyan bir HTTPS istemcisi.
/// </summary>
internal sealed class AcikPortal : IDisposable
{
    public string Veri { get; }
    public string AyarYolu { get; }
    public Ayarlar Ayar { get; }
    public int Port { get; }
    public Task Calisma { get; }
    /// <summary>
    /// Redirects are not followed, so tests can read Location. Cookies are set by hand in headers.
    /// Any server certificate is accepted, self-signed ones included.
    /// </summary>
    public HttpClient Istemci { get; } = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
    }) { Timeout = TimeSpan.FromSeconds(30) };

    private readonly CancellationTokenSource _durdur = new();

    private AcikPortal(Action<Ayarlar>? ayarla, Action<string>? hazirla)
    {
        Veri = Ortam.GeciciKlasor("portal");
        AyarYolu = Path.Combine(Veri, "ayarlar.json");
        Port = Ortam.BosPort();
        // Test defaults; ayarla runs afterwards and may override any of them.
        Ayar = new Ayarlar
        {
            VeriKlasoru = Veri, WebPort = Port, WebAdres = "yerel", WebTarayici = false,
            GuncellemeKipi = GuncellemeKipi.Kapali, YerelAgiMuafTut = false,
        };
        ayarla?.Invoke(Ayar);
        // Written before start, since the portal is given AyarYolu.
        Ayar.Yaz(AyarYolu);
        // Runs after the settings are written and before the portal starts, so files placed in the
        // data folder are there at start.
        hazirla?.Invoke(Veri);
        Calisma = new WebPortali(Ayar, new Gunluk(Path.Combine(Veri, "servis.log"), false), AyarYolu)
            .CalistirAsync(_durdur.Token);
    }

    /// <summary>Portali baslatir, portu yanit verene (ya da portal bitene, orn. kapaliyken) kadar bekler.</summary>
    public static AcikPortal Baslat(Action<Ayarlar>? ayarla = null, Action<string>? hazirla = null)
    {
        var p = new AcikPortal(ayarla, hazirla);
        // Polls every 100 ms for up to 30 s. It stops once the port accepts a connection or the
        // portal task has ended, and returns in either case.
        for (var bitis = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < bitis && !p.Calisma.IsCompleted; Thread.Sleep(100))
        {
            try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, p.Port); return p; }
            catch (SocketException) { }
        }
        return p;
    }

    public string Adres => $"https://127.0.0.1:{Port}";
    public string Gunluk => File.Exists(Path.Combine(Veri, "servis.log")) ? File.ReadAllText(Path.Combine(Veri, "servis.log")) : "";

    /// <summary>Ayar dosyasini degistirir; cogu ayar sonraki istekte gecerli olur.</summary>
    public void Degistir(Action<Ayarlar> degis) { degis(Ayar); Ayar.Yaz(AyarYolu); }

    public Task<HttpResponseMessage> Al(string yol, string? cerez = null, string dil = "tr", string? konak = null, string? kabul = null)
    {
        var istek = new HttpRequestMessage(HttpMethod.Get, Adres + yol);
        istek.Headers.AcceptLanguage.ParseAdd(dil);
        if (cerez != null) istek.Headers.Add("Cookie", "evlebex_portal=" + cerez);
        // The port is kept, so only the host name differs from the real address.
        if (konak != null) istek.Headers.Host = $"{konak}:{Port}";
        if (kabul != null) istek.Headers.Accept.ParseAdd(kabul);
        return Istemci.SendAsync(istek);
    }

    public Task<HttpResponseMessage> Gonder(string yol, HttpContent icerik, string? cerez = null)
    {
        var istek = new HttpRequestMessage(HttpMethod.Post, Adres + yol) { Content = icerik };
        istek.Headers.AcceptLanguage.ParseAdd("tr");
        if (cerez != null) istek.Headers.Add("Cookie", "evlebex_portal=" + cerez);
        return Istemci.SendAsync(istek);
    }

    /// <summary>Giris formunu gonderir; cerez konmadiysa null.</summary>
    public async Task<(HttpResponseMessage Yanit, string? Cerez)> Giris(string ad, string parola, string kod = "")
    {
        var yanit = await Gonder("/giris", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["kullanici"] = ad, ["parola"] = parola, ["kod"] = kod }));
        return (yanit, Cerez(yanit));
    }

    public static string? Cerez(HttpResponseMessage yanit) =>
        yanit.Headers.TryGetValues("Set-Cookie", out var c)
            ? c.Select(x => Regex.Match(x, "^evlebex_portal=([^;]+)")).FirstOrDefault(m => m.Success)?.Groups[1].Value
            : null;

    /// <summary>HTML varliklari cozulmus sayfa metni (portal Turkce harfleri de kacirir).</summary>
    public static async Task<string> Metin(Task<HttpResponseMessage> yanit) => await Metin(await yanit);

    public static async Task<string> Metin(HttpResponseMessage yanit) =>
        WebUtility.HtmlDecode(await yanit.Content.ReadAsStringAsync());

    public void Dispose()
    {
        _durdur.Cancel();
        // Waits up to 10 s. A fault or cancellation comes as AggregateException and is ignored so
        // the client is still disposed.
        try { Calisma.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        Istemci.Dispose();
    }
}
