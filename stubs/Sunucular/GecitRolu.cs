// STAND-IN: the RD web gateway (Myrtille) that EvleBex Web puts in front of Windows' remote desktop.
// /Myrtille/ redirects into a cookieless session /Myrtille/(S(id))/Default.aspx holding the connect
// form (mainForm: server, domain, user, passwordHash, program, width, height, button connect);
// GetHash.aspx?password= turns a password into a hash only this gateway can read back;
// handlers/SocketHandler.ashx answers the WebSocket upgrade. A connect checks the account in the
// fake Windows ($EVLEBEX_WINDOWS/hesaplar) and logs the user on (a new line in oturumlar); when
// the socket closes, the session is left Disconnected.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sunucular;

/// <summary>RD web gateway (Myrtille) stand-in.</summary>
internal static class GecitRolu
{
    private static readonly object Kilit = new();

    private static string Windows => Environment.GetEnvironmentVariable("EVLEBEX_WINDOWS") is { Length: > 0 } w
        ? w : "/tmp/evlebex-windows";

    public static void Ekle(WebApplication app, string klasor)
    {
        var anahtar = Anahtar(klasor);
        var oturumlar = new ConcurrentDictionary<string, int>();   // (S(id)) -> Windows session id
        app.Use(async (c, sonraki) =>
        {
            var yol = c.Request.Path.Value ?? "";
            if (!yol.Equals("/Myrtille", StringComparison.OrdinalIgnoreCase)
                && !yol.StartsWith("/Myrtille/", StringComparison.OrdinalIgnoreCase))
            {
                await sonraki();
                return;
            }
            var m = Regex.Match(yol, @"^/Myrtille/\(S\(([a-z0-9]+)\)\)/(.*)$", RegexOptions.IgnoreCase);
            var sayfa = m.Success ? m.Groups[2].Value : yol["/Myrtille".Length..].TrimStart('/');
            if (sayfa.Equals("GetHash.aspx", StringComparison.OrdinalIgnoreCase))
            {
                await c.Response.WriteAsync(Sifrele(anahtar, c.Request.Query["password"].ToString()));
                return;
            }
            if (!m.Success)
            {
                c.Response.Redirect($"/Myrtille/(S({Guid.NewGuid():N}))/Default.aspx{c.Request.QueryString}");
                return;
            }
            var kimlik = m.Groups[1].Value;
            if (sayfa.Equals("handlers/SocketHandler.ashx", StringComparison.OrdinalIgnoreCase))
            {
                if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
                using var soket = await c.WebSockets.AcceptWebSocketAsync();
                var tampon = new byte[4096];
                try
                {
                    // Incoming frames are read and dropped and nothing is ever sent, so the canvas
                    // stays blank, whereas Myrtille streams the remote display over this socket.
                    while (soket.State == WebSocketState.Open
                           && (await soket.ReceiveAsync(tampon, c.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
                    if (soket.State == WebSocketState.CloseReceived)
                        await soket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
                if (oturumlar.TryRemove(kimlik, out var no)) Kopar(no);
                return;
            }
            if (sayfa.Length > 0 && !sayfa.Equals("Default.aspx", StringComparison.OrdinalIgnoreCase))
            {
                c.Response.StatusCode = 404;
                return;
            }

            var alanlar = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).ToDictionary(a => a.Key, a => a.Value.ToString())
                : c.Request.Query.ToDictionary(a => a.Key, a => a.Value.ToString());
            string Al(string ad) => alanlar.TryGetValue(ad, out var d) ? d : "";
            string? hata = null;
            if (Al("connect").Length > 0)
            {
                var parola = Coz(anahtar, Al("passwordHash"));
                // No connection to the server field is made: the connect only checks the name and
                // password against the hesaplar file, whereas Myrtille passes them on to a remote
                // desktop server.
                if (parola != null && HesapVar(Al("user"), parola))
                {
                    // Every successful connect adds a new session line, even for a user who
                    // already has a Disconnected one, which Windows by default would reconnect
                    // instead.
                    oturumlar[kimlik] = OturumAc(Al("user"));
                    Console.WriteLine($"Gecit: {Al("user")} -> {Al("server")} ({Al("program")})");
                    await Yaz(c, $$"""
                        <div id="displayDiv"><canvas id="canvas" width="{{Sayi(Al("width"), 1024)}}" height="{{Sayi(Al("height"), 768)}}"></canvas></div>
                        <script>
                        var myrtille = {};
                        var adres = (location.protocol == 'https:' ? 'wss://' : 'ws://') + location.host +
                                    location.pathname.replace(/[^\/]*$/, '') + 'handlers/SocketHandler.ashx';
                        myrtille.soket = new WebSocket(adres);
                        </script>
                        """);
                    return;
                }
                hata = "Baglanti kurulamadi: kullanici adi ya da parola yanlis.";
            }
            string K(string ad) => WebUtility.HtmlEncode(Al(ad));
            await Yaz(c, $"""
                <form id="mainForm" method="post" action="Default.aspx">
                  <p id="hata">{WebUtility.HtmlEncode(hata ?? "")}</p>
                  <input id="server" name="server" value="{K("server")}">
                  <input id="domain" name="domain" value="{K("domain")}">
                  <input id="user" name="user" value="{K("user")}">
                  <input id="passwordHash" name="passwordHash" type="hidden" value="">
                  <input id="program" name="program" value="{K("program")}">
                  <input id="width" name="width" type="hidden"><input id="height" name="height" type="hidden">
                  <input id="connect" name="connect" type="submit" value="Connect!">
                </form>
                """);
        });
    }

    private static Task Yaz(HttpContext c, string govde)
    {
        c.Response.ContentType = "text/html; charset=utf-8";
        return c.Response.WriteAsync($"<!doctype html><html><head><title>Myrtille</title></head><body>{govde}</body></html>");
    }

    private static int Sayi(string s, int varsayilan) => int.TryParse(s, out var n) && n > 0 ? n : varsayilan;

    /// <summary>The gateway's own key, kept in its data folder so hashes survive a restart.</summary>
    private static byte[] Anahtar(string klasor)
    {
        var yol = Path.Combine(klasor, "gecit.anahtar");
        if (!File.Exists(yol)) File.WriteAllBytes(yol, RandomNumberGenerator.GetBytes(32));
        return File.ReadAllBytes(yol);
    }

    private static string Sifrele(byte[] anahtar, string parola)
    {
        using var aes = Aes.Create();
        aes.Key = anahtar;
        return Convert.ToHexString([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(parola), aes.IV)]);
    }

    private static string? Coz(byte[] anahtar, string ozet)
    {
        try
        {
            var bayt = Convert.FromHexString(ozet);
            using var aes = Aes.Create();
            aes.Key = anahtar;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bayt[16..], bayt[..16]));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>hesaplar: one line per account, name:password:groups.</summary>
    private static bool HesapVar(string kullanici, string parola)
    {
        // The domain field and any DOMAIN\ prefix are dropped, so an account matches under any
        // domain, where a Windows logon checks the domain as well.
        var ad = kullanici[(kullanici.LastIndexOf('\\') + 1)..];
        var dosya = Path.Combine(Windows, "hesaplar");
        // The password may hold ':' itself: the name ends at the first one, the groups start after the last.
        return File.Exists(dosya) && File.ReadAllLines(dosya).Any(s => s.IndexOf(':') is var i and > 0
            && s.LastIndexOf(':') is var j && s[..i].Equals(ad, StringComparison.OrdinalIgnoreCase)
            && (j > i ? s[(i + 1)..j] : s[(i + 1)..]) == parola);
    }

    /// <summary>oturumlar: one line per session, id|user|state|logon|disconnect|lastinput.</summary>
    private static int OturumAc(string kullanici)
    {
        lock (Kilit)
        {
            var dosya = Path.Combine(Windows, "oturumlar");
            var satirlar = File.Exists(dosya) ? File.ReadAllLines(dosya).Where(s => s.Length > 0).ToList() : [];
            var no = satirlar.Select(s => int.TryParse(s.Split('|')[0], out var n) ? n : 0).DefaultIfEmpty(1).Max() + 1;
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            satirlar.Add($"{no}|{kullanici[(kullanici.LastIndexOf('\\') + 1)..]}|Active|{simdi}|0|{simdi}");
            Directory.CreateDirectory(Windows);
            File.WriteAllLines(dosya, satirlar);
            return no;
        }
    }

    private static void Kopar(int no)
    {
        lock (Kilit)
        {
            var dosya = Path.Combine(Windows, "oturumlar");
            if (!File.Exists(dosya)) return;
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            File.WriteAllLines(dosya, File.ReadAllLines(dosya).Select(s => s.Split('|') is { Length: 6 } p && p[0] == no.ToString()
                ? $"{p[0]}|{p[1]}|Disconnected|{p[3]}|{simdi}|{p[5]}" : s));
        }
    }
}
