using System.Net.Http;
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
        var govde = new Dictionary<string, object?>
        {
            ["olay"] = olay,
            ["zaman"] = simdi.ToString("o"),
            ["kalan_gun"] = durum.KalanGun,
            ["doldu"] = durum.Doldu,
        };
        try
        {
            using var yanit = await LisansYonetici.GonderAsync(_istemci, ayar.BildirimAdresi, ayar, depo, govde, iptal).ConfigureAwait(false);
            return yanit.IsSuccessStatusCode;
        }
        // HttpClient reports its timeout as a cancellation too; only the caller's cancellation goes up.
        // An address left empty (not set) is refused with InvalidOperationException.
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException || e is TaskCanceledException && !iptal.IsCancellationRequested)
        {
            return false;
        }
    }

    public void Dispose() => _istemci.Dispose();
}
