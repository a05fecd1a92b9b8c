namespace EvleBex.Core.Web;

/// <summary>
/// Tarayıcıda çalıştırma yokken indirilen RemoteApp bağlantı dosyası (.rdp). Parola içermez:
/// Windows parolası açılışta istemcide sorulur.
/// </summary>
public static class RdpDosyasi
{
    /// <summary>Dosyanın içeriği; <paramref name="agGecidi"/> boşsa doğrudan bağlanılır.</summary>
    public static string Uret(string sunucu, Uygulama uyg, string kullanici, int port, string agGecidi)
    {
        var gecit = (agGecidi ?? "").Trim();
        var satirlar = new List<string>
        {
            $"full address:s:{sunucu}:{port}",
            "remoteapplicationmode:i:1",
            "remoteapplicationname:s:" + uyg.GorunenAd,
            "remoteapplicationprogram:s:||" + uyg.Takma,
            "alternate shell:s:||" + uyg.Takma,
            "remoteapplicationcmdline:s:" + uyg.Argumanlar,
            "disableremoteappcapscheck:i:1",
            "username:s:" + kullanici,
            "promptcredentialonce:i:1",
            "authentication level:i:2",
            "redirectclipboard:i:1",
            "gatewayusagemethod:i:" + (gecit.Length > 0 ? "1" : "0"),
        };
        if (gecit.Length > 0)
        {
            satirlar.Add("gatewayhostname:s:" + gecit);
            satirlar.Add("gatewaycredentialssource:i:4");
            satirlar.Add("gatewayprofileusagemethod:i:1");
        }
        return string.Join("\r\n", satirlar) + "\r\n";
    }

    /// <summary>İndirilen dosyanın adı: takma ad ve .rdp.</summary>
    public static string DosyaAdi(Uygulama uyg) => uyg.Takma + ".rdp";
}
