using System.Globalization;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Anahtarsız kullanımın 14 günlük deneme süresi. Süre kurulumun ilk çalıştığı andan sayılır; o an
/// veri klasöründeki <c>deneme.baslangic</c> dosyasına bir kez yazılır. Süre dolunca portal kapanmaz,
/// yalnızca durum iletisi bunu söyler.
/// </summary>
public sealed class Deneme
{
    private const int Gun = 14;

    private readonly string _dosya;

    private Deneme(string dosya) => _dosya = dosya;

    public static Deneme Kur(Ayarlar ayar) => new(Path.Combine(ayar.VeriKlasoru, "deneme.baslangic"));

    public DenemeDurumu Durum(DateTimeOffset simdi)
    {
        if (!File.Exists(_dosya) || !DateTimeOffset.TryParse(File.ReadAllText(_dosya).Trim(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var baslangic))
        {
            baslangic = simdi;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dosya))!);
            File.WriteAllText(_dosya, baslangic.ToString("o", CultureInfo.InvariantCulture));
        }
        var bitis = baslangic.AddDays(Gun);
        // Even if the clock is set back, the days left never exceed the trial period.
        var kalan = Math.Min(Gun, (int)Math.Ceiling((bitis - simdi).TotalDays));
        return new DenemeDurumu(bitis, Math.Max(0, kalan));
    }
}

/// <summary>Deneme süresinin o anki durumu.</summary>
public sealed class DenemeDurumu
{
    public DateTimeOffset Bitis { get; }
    public int KalanGun { get; }
    public bool Doldu => KalanGun <= 0;

    public DenemeDurumu(DateTimeOffset bitis, int kalanGun)
    {
        Bitis = bitis;
        KalanGun = kalanGun;
    }

    /// <summary>Günlüğe ve konsola yazılan durum.</summary>
    public string Mesaj => Doldu
        ? Dil.Al("Deneme suresi doldu ({0:dd.MM.yyyy}); portal acik kalir, lisans anahtari girin.", Bitis)
        : Dil.Al("Deneme suresi: {0} gun kaldi (bitis {1:dd.MM.yyyy}).", KalanGun, Bitis);
}
