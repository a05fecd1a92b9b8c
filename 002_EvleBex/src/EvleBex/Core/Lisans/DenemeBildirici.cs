using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Deneme bildirimi: kurulum kimliği, ürün, olay ve deneme durumu ayarlardaki bildirim adresine
/// JSON olarak gönderilir.
/// </summary>
public sealed class DenemeBildirici : IDisposable
{
    private readonly HttpClient _istemci = new() { Timeout = TimeSpan.FromSeconds(30) };

    private DenemeBildirici() { }

    public static DenemeBildirici Kur(Ayarlar ayar) => new();

    /// <summary>Sunucu bildirimi aldıysa true; sunucuya ulaşılamadıysa ya da kabul etmediyse false.</summary>
    public async Task<bool> BildirAsync(Ayarlar ayar, KullaniciDeposu? depo, DateTimeOffset simdi, string olay, CancellationToken iptal)
    {
        var durum = Deneme.Kur(ayar).Durum(simdi);
        var govde = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["urun"] = Urun.Kod,
            ["kurulum"] = CihazParmakIzi.KurulumKimligi(ayar),
            ["olay"] = DenemeOlay.Duzelt(olay),
            ["surum"] = Ayarlar.Surum,
            ["zaman"] = simdi.ToString("o"),
            ["kalan_gun"] = durum.KalanGun,
            ["doldu"] = durum.Doldu,
            ["kullanici"] = depo?.Hepsi().Count(),
        });
        try
        {
            using var yanit = await _istemci.PostAsync(ayar.BildirimAdresi,
                new StringContent(govde, Encoding.UTF8, "application/json"), iptal).ConfigureAwait(false);
            return yanit.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        // HttpClient zaman aşımını da iptal gibi bildirir; yalnız çağıranın iptali yukarı gider.
        catch (TaskCanceledException) when (!iptal.IsCancellationRequested) { return false; }
    }

    public void Dispose() => _istemci.Dispose();
}
