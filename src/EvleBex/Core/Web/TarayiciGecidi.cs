using System.Net.Http;

namespace EvleBex.Core.Web;

/// <summary>
/// RD web geçidi (Myrtille): uygulamaları tarayıcının içinde açan köprü. Geçidin adresini
/// çözer, kendiliğinden bağlanma adresini kurar ve parola özetini geçitten alır.
/// </summary>
public static class TarayiciGecidi
{
    /// <summary>Geçidin yol öneki, başında ve sonunda "/" ile: "gw" → "/gw/"; boşsa "/Myrtille/".</summary>
    public static string Yol(string yol)
    {
        var y = (yol ?? "").Trim().Trim('/');
        return y.Length == 0 ? "/Myrtille/" : "/" + y + "/";
    }

    /// <summary>İstek yolu geçidin önekinin altında mı? (önek sonda "/" olmadan verilir)</summary>
    public static bool YolaAit(string? istekYolu, string gecitYolu)
    {
        var onek = (gecitYolu ?? "").TrimEnd('/');
        return onek.Length > 0 && istekYolu != null
            && (istekYolu.Equals(onek, StringComparison.OrdinalIgnoreCase)
                || istekYolu.StartsWith(onek + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Geçidin kök adresi (https://konak:port/yol/). Ayardaki tam adres her şeyden önce gelir;
    /// yoksa geçidin konağı, o da yoksa isteğin konağı kullanılır. Çözülemezse null.
    /// </summary>
    public static string? Coz(string? adres, string? istekKonagi, string? gecitKonagi, int port, string yol)
    {
        if (!string.IsNullOrWhiteSpace(adres))
            return Uri.TryCreate(adres!.Trim(), UriKind.Absolute, out var tam) && tam.Scheme.StartsWith("http")
                ? tam.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/"
                : null;
        var konak = Konak(string.IsNullOrWhiteSpace(gecitKonagi) ? istekKonagi : gecitKonagi);
        if (konak == null || port < 1 || port > 65535) return null;
        return $"https://{konak}:{port}{Yol(yol)}";
    }

    /// <summary>Geçit portalın kendi portundan sunulurken kökü: isteğin konak:port'u ve yol.</summary>
    public static string? PortaldanCoz(string istekKonagi, string yol) =>
        string.IsNullOrWhiteSpace(istekKonagi) ? null : $"https://{istekKonagi.Trim()}{Yol(yol)}";

    /// <summary>
    /// Geçidin kendiliğinden bağlanma adresi. Sorgu kısmıyla döner ki sayfa ekran ölçülerini
    /// "&amp;width=…" diye ekleyebilsin; kök mutlak bir adres değilse null.
    /// </summary>
    public static string? Adres(string gecitKoku, string sunucu, string kullanici, string parolaOzeti, string program, string? etkiAlan)
    {
        if (!Uri.TryCreate(gecitKoku ?? "", UriKind.Absolute, out var kok)) return null;
        static string K(string? s) => Uri.EscapeDataString(s ?? "");
        return kok.GetLeftPart(UriPartial.Path) + "?__EVENTTARGET=&__EVENTARGUMENT=" +
               "&server=" + K(sunucu) + "&domain=" + K(etkiAlan) + "&user=" + K(kullanici) +
               "&passwordHash=" + K(parolaOzeti) + "&program=" + K(program) + "&connect=Connect%21";
    }

    /// <summary>Geçidin "program" alanı: programın yolu (boşluk varsa tırnakta) ve komut satırı.</summary>
    public static string Program(Uygulama uyg)
    {
        var yol = uyg.Yol.Contains(" ") ? "\"" + uyg.Yol + "\"" : uyg.Yol;
        return string.IsNullOrWhiteSpace(uyg.Argumanlar) ? yol : yol + " " + uyg.Argumanlar.Trim();
    }

    /// <summary>
    /// Parolanın geçitteki özeti (GetHash.aspx). Özet yalnız onu üreten geçitte geçerlidir;
    /// geçit cevap vermezse null.
    /// </summary>
    public static async Task<string?> OzetAlAsync(string adres, string parola)
    {
        if (!Uri.TryCreate(adres ?? "", UriKind.Absolute, out var kok)) return null;
        // The gateway sits on this machine or next to it, often with its own self-signed
        // certificate; the portal already accepts it for the proxy, so it is accepted here too.
        using var yardimci = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using var http = new HttpClient(yardimci) { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            var yanit = await http.GetAsync(kok.GetLeftPart(UriPartial.Path).TrimEnd('/') +
                                            "/GetHash.aspx?password=" + Uri.EscapeDataString(parola ?? "")).ConfigureAwait(false);
            if (!yanit.IsSuccessStatusCode) return null;
            var ozet = (await yanit.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            return ozet.Length == 0 || ozet.Contains("<") ? null : ozet;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { return null; }
    }

    /// <summary>"konak:port", "[::1]:port" ya da yalın konaktan port olmadan konak.</summary>
    private static string? Konak(string? deger)
    {
        var k = (deger ?? "").Trim();
        if (k.Length == 0) return null;
        if (k.StartsWith("[")) return k.IndexOf(']') is var s and > 0 ? k.Substring(0, s + 1) : null;
        var ikiNokta = k.IndexOf(':');
        if (ikiNokta < 0) return k;
        return ikiNokta == k.LastIndexOf(':') ? k.Substring(0, ikiNokta) : "[" + k + "]";
    }
}
