using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Guncelleme;

namespace EvleBex.Core.Ayar;

/// <summary>
/// <c>ayarlar.json</c>: servis, konsol ve kurulumun ortak ayarları. Anahtarlar özellik adlarının
/// küçük harf alt çizgili biçimidir (<c>WebGecitPortaldan</c> → <c>web_gecit_portaldan</c>);
/// sözlük anahtarları olduğu gibi kalır. Bu sınıfın bilmediği anahtarlar yazarken korunur.
/// </summary>
public sealed class Ayarlar
{
    internal static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>Çalışan ürünün sürümü.</summary>
    public static string Surum { get; } = typeof(Ayarlar).Assembly.GetName().Version!.ToString(3);

    /// <summary>EvleBex ailesinin ortak veri klasörü (%ProgramData%\Progress\EvleBex).</summary>
    public static string VarsayilanKlasor { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Progress", "EvleBex");

    public string VeriKlasoru { get; set; } = VarsayilanKlasor;

    // Portal
    public bool WebAcik { get; set; } = true;
    public int WebPort { get; set; } = 8443;
    public string WebAdres { get; set; } = "hepsi";
    public string WebKapsam { get; set; } = "LocalSubnet";
    public int WebOturumDakika { get; set; } = 480;
    public int WebAzamiOturum { get; set; } = 2;
    public string DilKodu { get; set; } = "otomatik";
    public string Yayinci { get; set; } = "EvleBex Web";
    public string WebLogo { get; set; } = "";
    public string WebSunucuAdi { get; set; } = "";
    public string WebSertifika { get; set; } = "";
    /// <summary>Ücretsiz sertifikanın alındığı sertifika makamının ACME dizin adresi.</summary>
    public string AcmeAdresi { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";
    public string WebAgGecidi { get; set; } = "";

    // Running in the browser (RD web gateway)
    public bool WebTarayici { get; set; } = true;
    public bool WebYeniSekme { get; set; }
    public bool WebSekmeKapaninca { get; set; } = true;
    public bool WebDosyaIndir { get; set; } = true;
    public bool WebGecitPortaldan { get; set; } = true;
    public string? WebGecitAdresi { get; set; }
    public string WebGecitKonak { get; set; } = "";
    public int WebGecitPort { get; set; } = 443;
    public string WebGecitYol { get; set; } = "/Myrtille/";
    public string WebGecitSunucu { get; set; } = "";
    public bool WebAyrinti { get; set; }
    public int WebUyandirmaSaniye { get; set; } = 90;

    private Dictionary<string, string> _webMakineler = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _webMakineMac = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string[]> _webYetkiler = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kişi ya da grup → o kişinin kendi bilgisayarı.</summary>
    public Dictionary<string, string> WebMakineler { get => _webMakineler; set => _webMakineler = new(value ?? [], StringComparer.OrdinalIgnoreCase); }

    /// <summary>Bilgisayar adı → MAC adresi (uyandırma için).</summary>
    public Dictionary<string, string> WebMakineMac { get => _webMakineMac; set => _webMakineMac = new(value ?? [], StringComparer.OrdinalIgnoreCase); }

    /// <summary>Uygulama takma adı → girebilecek kişi ve gruplar; yoksa herkes.</summary>
    public Dictionary<string, string[]> WebYetkiler { get => _webYetkiler; set => _webYetkiler = new(value ?? [], StringComparer.OrdinalIgnoreCase); }

    // Second step
    /// <summary>"kayitliysa", "secili" ya da "zorunlu".</summary>
    public string WebIkinciAdim { get; set; } = "kayitliysa";
    public string[]? WebIkinciAdimKimler { get; set; }
    public bool Devredisi { get; set; }
    public string[] MuafHesaplar { get; set; } = [];

    [JsonIgnore] public bool IkinciAdimZorunlu => WebIkinciAdim == "zorunlu";
    [JsonIgnore] public bool IkinciAdimSecili => WebIkinciAdim == "secili";

    // Attack protection
    public bool SaldiriKorumasi { get; set; } = true;
    public bool YerelAgiMuafTut { get; set; } = true;
    public int BasarisizEsik { get; set; } = 5;
    public int SayimDakika { get; set; } = 10;
    public int EngelDakika { get; set; } = 15;

    // Session watcher: a session idle or disconnected this many minutes is logged off; 0 = off.
    public int OturumBostaDakika { get; set; }
    public int OturumKopukDakika { get; set; }

    // Licence, trial and updates
    public string LisansAnahtar { get; set; } = "";
    [JsonIgnore] public bool Kurulu => !string.IsNullOrWhiteSpace(LisansAnahtar);
    public int BildirimDakika { get; set; } = 360;
    public GuncellemeKipi GuncellemeKipi { get; set; } = GuncellemeKipi.Otomatik;
    public int GuncellemeSaat { get; set; } = 24;
    public string LisansAdresi { get; set; } = "";
    public string BildirimAdresi { get; set; } = "";
    public string GuncellemeAdresi { get; set; } = "";

    /// <summary>Yönetim konsolunun parolası: tuzlu özet, düz parola hiç saklanmaz.</summary>
    public string YonetimParolasi { get; set; } = "";

    /// <summary>Bu sınıfın tanımadığı anahtarlar; dosyaya aynen geri yazılır.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Diger { get; set; }

    /// <summary>Ayar dosyasını okur; dosya yoksa varsayılanlar döner, okunamıyorsa hata fırlatır.</summary>
    public static Ayarlar Oku(string yol)
    {
        if (!File.Exists(yol)) return new Ayarlar();
        return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(yol), Secenekler) ?? new Ayarlar();
    }

    /// <summary>Hiç hata fırlatmaz: dosya bozuksa varsayılanlar ve bir uyarı döner.</summary>
    public static Ayarlar Oku(string yol, out string? uyari)
    {
        uyari = null;
        try { return Oku(yol); }
        catch (Exception e)
        {
            uyari = $"Ayar dosyasi okunamadi ({yol}): {e.Message}. Varsayilan ayarlar kullaniliyor.";
            return new Ayarlar();
        }
    }

    public void Yaz(string yol)
    {
        var klasor = Path.GetDirectoryName(Path.GetFullPath(yol));
        if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        var gecici = yol + ".yeni";
        File.WriteAllText(gecici, JsonSerializer.Serialize(this, Secenekler));
        if (File.Exists(yol)) File.Replace(gecici, yol, null);
        else File.Move(gecici, yol);
    }

    /// <summary>
    /// Henüz ikinci adıma kaydolmamış bir kullanıcı kaydolmaya zorlanmalı mı? Acil durum anahtarı
    /// ve muaf hesaplar kimseyi zorlamaz.
    /// </summary>
    public bool IkinciAdimGerekli(string kullanici, IReadOnlyList<string> gruplar)
    {
        if (Devredisi || Kurtarma.KayitDefterindenKapatilmis() || Muaf(kullanici)) return false;
        if (IkinciAdimZorunlu) return true;
        if (!IkinciAdimSecili) return false;
        return (WebIkinciAdimKimler ?? []).Any(k => Kurtarma.AyniKisi(k, kullanici) || gruplar.Any(g => Kurtarma.AyniKisi(k, g)));
    }

    /// <summary>İkinci adım sorulmayan ve oturum sınırına girmeyen hesap mı?</summary>
    public bool Muaf(string kullanici) => MuafHesaplar.Any(m => Kurtarma.AyniKisi(m, kullanici));

    /// <summary>Kişinin kendi bilgisayarı: önce kişi adına, sonra gruplarına bakılır; yoksa null.</summary>
    public string? MakineBul(string kullanici, IReadOnlyList<string> gruplar)
    {
        foreach (var aday in new[] { kullanici }.Concat(gruplar))
            foreach (var kv in WebMakineler)
                if (Kurtarma.AyniKisi(kv.Key, aday) && !string.IsNullOrWhiteSpace(kv.Value))
                    return kv.Value.Trim();
        return null;
    }

    public string? MacBul(string makine) =>
        WebMakineMac.TryGetValue(makine, out var mac) && !string.IsNullOrWhiteSpace(mac) ? mac.Trim() : null;
}
