using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;
using EvleBex.Servis;

namespace EvleBex.Tests.Servis;

/// <summary>
/// The real portal (WebPortali) on a free loopback port with its own data folder and settings file,
/// and an HTTPS client that accepts its self-signed certificate and keeps cookies by hand.
/// </summary>
internal sealed class AcikPortal : IDisposable
{
    public string Veri { get; }
    public string AyarYolu { get; }
    public Ayarlar Ayar { get; }
    public int Port { get; }
    public Task Calisma { get; }
    public HttpClient Istemci { get; } = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
    }) { BaseAddress = null, Timeout = TimeSpan.FromSeconds(30) };

    private readonly CancellationTokenSource _durdur = new();

    private AcikPortal(Action<Ayarlar>? ayarla, Action<string>? hazirla)
    {
        Veri = Ortam.GeciciKlasor("portal");
        AyarYolu = Path.Combine(Veri, "ayarlar.json");
        Port = Ortam.BosPort();
        Ayar = new Ayarlar
        {
            VeriKlasoru = Veri, WebPort = Port, WebAdres = "yerel", WebTarayici = false,
            GuncellemeKipi = GuncellemeKipi.Kapali, YerelAgiMuafTut = false,
        };
        ayarla?.Invoke(Ayar);
        Ayar.Yaz(AyarYolu);
        hazirla?.Invoke(Veri);
        Calisma = new WebPortali(Ayar, new Gunluk(Path.Combine(Veri, "servis.log"), false), AyarYolu)
            .CalistirAsync(_durdur.Token);
    }

    /// <summary>Starts the portal and waits until its port answers (or it has ended, e.g. when closed).</summary>
    public static AcikPortal Baslat(Action<Ayarlar>? ayarla = null, Action<string>? hazirla = null)
    {
        var p = new AcikPortal(ayarla, hazirla);
        for (var bitis = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < bitis && !p.Calisma.IsCompleted; Thread.Sleep(100))
        {
            try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, p.Port); return p; }
            catch (SocketException) { }
        }
        return p;
    }

    public string Adres => $"https://127.0.0.1:{Port}";
    public string Gunluk => File.Exists(Path.Combine(Veri, "servis.log")) ? File.ReadAllText(Path.Combine(Veri, "servis.log")) : "";

    /// <summary>Changes the settings file; most settings apply on the next request.</summary>
    public void Degistir(Action<Ayarlar> degis) { degis(Ayar); Ayar.Yaz(AyarYolu); }

    public Task<HttpResponseMessage> Al(string yol, string? cerez = null, string dil = "tr", string? konak = null, string? kabul = null)
    {
        var istek = new HttpRequestMessage(HttpMethod.Get, Adres + yol);
        istek.Headers.AcceptLanguage.ParseAdd(dil);
        if (cerez != null) istek.Headers.Add("Cookie", "evlebex_portal=" + cerez);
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

    /// <summary>Posts the sign-in form; the cookie is null when none was set.</summary>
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

    /// <summary>The page text with HTML entities decoded (the portal escapes Turkish letters too).</summary>
    public static async Task<string> Metin(Task<HttpResponseMessage> yanit) => await Metin(await yanit);

    public static async Task<string> Metin(HttpResponseMessage yanit) =>
        WebUtility.HtmlDecode(await yanit.Content.ReadAsStringAsync());

    public void Dispose()
    {
        _durdur.Cancel();
        try { Calisma.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        Istemci.Dispose();
    }
}

/// <summary>Lines a test adds to a file of the fake Windows state, removed again on dispose.</summary>
internal sealed class WindowsSatiri : IDisposable
{
    private readonly string _dosya;
    private readonly string _satir;

    public WindowsSatiri(string dosya, string satir)
    {
        (_dosya, _satir) = (Path.Combine(Ortam.Windows, dosya), satir);
        Directory.CreateDirectory(Ortam.Windows);
        File.AppendAllText(_dosya, satir + "\n");
    }

    /// <summary>A local account: name, password, groups.</summary>
    public static WindowsSatiri Hesap(string ad, string parola, string gruplar = "") =>
        new("hesaplar", $"{ad}:{parola}:{gruplar}");

    /// <summary>A logged-on session; times in Unix seconds.</summary>
    public static WindowsSatiri Oturum(uint kimlik, string kullanici, string durum, long oturumAcma, long kopma = 0, long sonGirdi = 0) =>
        new("oturumlar", $"{kimlik}|{kullanici}|{durum}|{oturumAcma}|{kopma}|{sonGirdi}");

    public static bool Var(string dosya, string parca) =>
        File.Exists(Path.Combine(Ortam.Windows, dosya)) && File.ReadAllText(Path.Combine(Ortam.Windows, dosya)).Contains(parca);

    public void Dispose()
    {
        if (!File.Exists(_dosya)) return;
        File.WriteAllLines(_dosya, File.ReadAllLines(_dosya).Where(s => s != _satir));
    }
}
