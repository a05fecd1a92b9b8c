using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Lisans denetimi: anahtar, ürün kodu ve kurulum kimliği ayarlardaki lisans adresine sorulur.
/// Yalnız sunucunun açık "geçerli" cevabı çalışmaya izin verir; sunucuya ulaşılamaması, anlaşılmayan
/// cevap ya da ret çalışamaz demektir. Önbellek tutulmaz: her denetim sunucuya sorar.
/// </summary>
public sealed class LisansYonetici : IDisposable
{
    private readonly Ayarlar _ayar;
    private readonly KullaniciDeposu _depo;
    private readonly HttpClient _istemci = new() { Timeout = TimeSpan.FromSeconds(30) };

    private LisansYonetici(Ayarlar ayar, KullaniciDeposu depo)
    {
        _ayar = ayar;
        _depo = depo;
    }

    public static LisansYonetici Kur(Ayarlar ayar, KullaniciDeposu depo) => new(ayar, depo);

    /// <param name="zorla">Sunucuya şimdi sorulur; bu sınıf zaten her seferinde sorar.</param>
    public async Task<LisansSonucu> DogrulaAsync(bool zorla, CancellationToken iptal = default)
    {
        if (!_ayar.Kurulu) return new LisansSonucu("anahtar yok", false, null, "Lisans anahtari girilmemis.");
        var govde = new Dictionary<string, object?> { ["anahtar"] = _ayar.LisansAnahtar.Trim() };
        try
        {
            using var yanit = await GonderAsync(_istemci, _ayar.LisansAdresi, _ayar, _depo, govde, iptal).ConfigureAwait(false);
            var metin = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            LisansCevabi cevap;
            try { cevap = LisansCevabi.Oku(metin); }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                return new LisansSonucu("sunucu", false, null, $"Lisans sunucusunun cevabi anlasilamadi (HTTP {(int)yanit.StatusCode}).");
            }
            return new LisansSonucu("sunucu", yanit.IsSuccessStatusCode && cevap.Gecerli, cevap, null);
        }
        // An address left empty (not set) is refused by HttpClient with InvalidOperationException.
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException || e is TaskCanceledException && !iptal.IsCancellationRequested)
        {
            return new LisansSonucu("sunucuya ulasilamadi", false, null, "Lisans sunucusuna ulasilamadi: " + e.Message);
        }
    }

    /// <summary>
    /// Gövdeye kurulumun kimlik alanlarını (ürün, kurulum, sürüm, kullanıcı sayısı) ekler ve adrese JSON
    /// olarak gönderir; lisans denetimi ve deneme bildirimi aynı alanları gönderir.
    /// </summary>
    internal static Task<HttpResponseMessage> GonderAsync(HttpClient istemci, string adres, Ayarlar ayar,
        KullaniciDeposu? depo, Dictionary<string, object?> govde, CancellationToken iptal)
    {
        govde["urun"] = Urun.Kod;
        govde["kurulum"] = CihazParmakIzi.KurulumKimligi(ayar);
        govde["surum"] = Ayarlar.Surum;
        govde["kullanici"] = depo?.Hepsi().Count();
        return istemci.PostAsync(adres, new StringContent(JsonSerializer.Serialize(govde), Encoding.UTF8, "application/json"), iptal);
    }

    public void Dispose() => _istemci.Dispose();
}

/// <summary>Lisans denetiminin sonucu: kararın nereden geldiği, çalışılabilir mi, sunucunun cevabı, not.</summary>
public sealed class LisansSonucu
{
    public string Kaynak { get; }
    public bool Calisabilir { get; }
    public LisansCevabi? Cevap { get; }
    public string? Not { get; }

    public LisansSonucu(string kaynak, bool calisabilir, LisansCevabi? cevap, string? not)
    {
        Kaynak = kaynak;
        Calisabilir = calisabilir;
        Cevap = cevap;
        Not = not;
    }
}

/// <summary>Lisans sunucusunun cevabı: <c>{ "gecerli": bool, "mesaj": "..." }</c>.</summary>
public sealed class LisansCevabi
{
    public bool Gecerli { get; private set; }
    public string? Mesaj { get; private set; }

    internal static LisansCevabi Oku(string json)
    {
        using var belge = JsonDocument.Parse(json);
        var kok = belge.RootElement;
        return new LisansCevabi
        {
            Gecerli = kok.TryGetProperty("gecerli", out var g) && g.ValueKind == JsonValueKind.True,
            Mesaj = kok.TryGetProperty("mesaj", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null,
        };
    }

    /// <summary>Kullanıcıya gösterilecek sunucu iletisi; yoksa null.</summary>
    public string? KullaniciMesaji() => string.IsNullOrWhiteSpace(Mesaj) ? null : Mesaj!.Trim();
}
