using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace EvleBex.Core.Web;

/// <summary>
/// Portalın sunucu tarafı oturumları: çerezdeki tahmin edilemez anahtar → oturum. Açılıştan
/// <c>dakika</c> sonra oturum geçersizdir.
/// </summary>
public sealed class WebOturumlari
{
    /// <summary>Giriş yapmış bir tarayıcı oturumu.</summary>
    public sealed class Oturum
    {
        public string Kullanici { get; }
        public IReadOnlyList<string> Gruplar { get; }
        /// <summary>İkinci adım kaydı bitmeden oturum yalnız kayıt ekranını görür.</summary>
        public bool KayitBekliyor { get; internal set; }
        /// <summary>Geçidin parola özeti; yoksa uygulamalar bağlantı dosyasıyla açılır.</summary>
        public string? ParolaOzeti { get; }
        internal DateTimeOffset Acilis { get; }

        internal Oturum(string kullanici, IReadOnlyList<string> gruplar, DateTimeOffset acilis, string? parolaOzeti, bool kayitBekliyor)
        {
            Kullanici = kullanici;
            Gruplar = gruplar;
            Acilis = acilis;
            ParolaOzeti = parolaOzeti;
            KayitBekliyor = kayitBekliyor;
        }
    }

    private readonly ConcurrentDictionary<string, Oturum> _oturumlar = new(StringComparer.Ordinal);
    private readonly int dakika;

    public WebOturumlari(int dakika) => this.dakika = dakika;

    /// <summary>Yeni oturum açar ve çerez anahtarını döner; <paramref name="simdi"/> boşsa şimdiki zaman.</summary>
    public string Ac(string kullanici, IReadOnlyList<string> gruplar, DateTimeOffset? simdi, string? parolaOzeti, bool kayitBekliyor)
    {
        var anahtar = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _oturumlar[anahtar] = new Oturum(kullanici, gruplar, simdi ?? DateTimeOffset.Now, parolaOzeti, kayitBekliyor);
        return anahtar;
    }

    /// <summary>Anahtarın canlı oturumu; bilinmiyorsa ya da süresi dolduysa null.</summary>
    public Oturum? Bul(string? anahtar)
    {
        if (anahtar is null || !_oturumlar.TryGetValue(anahtar, out var o)) return null;
        if (DateTimeOffset.Now - o.Acilis < TimeSpan.FromMinutes(dakika)) return o;
        _oturumlar.TryRemove(anahtar, out _);
        return null;
    }

    /// <summary>İkinci adım kaydı tamamlandı: oturum artık tam yetkili.</summary>
    public void KaydiTamamla(string anahtar)
    {
        if (_oturumlar.TryGetValue(anahtar, out var o)) o.KayitBekliyor = false;
    }

    /// <summary>Oturumu sunucu tarafında kapatır (çıkış).</summary>
    public void Kapat(string? anahtar)
    {
        if (anahtar is not null) _oturumlar.TryRemove(anahtar, out _);
    }
}
