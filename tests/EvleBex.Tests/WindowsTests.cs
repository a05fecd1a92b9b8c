/*
 * SahteWindows appends lines to files under Ortam.Windows, which WindowsGiris, WindowsHesaplari
 * and OturumServisi read as accounts, groups and sessions. It also writes registry values under
 * MONO_REGISTRY_PATH. On Dispose it restores each touched file to its first-seen content, or
 * deletes it if it did not exist, and removes the registry keys it wrote. The WindowsTests then
 * check password checks, group lists, and session listing and closing against those files.
 */
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Tests;

/// <summary>Sahte Windows'a ve kayıt defterine yazılan satırlar, değerler; test bitince geri alınır.</summary>
internal sealed class SahteWindows : IDisposable
{
    private readonly List<(string Dosya, string? Eski)> _eski = [];
    private readonly List<string> _anahtarlar = [];

    public SahteWindows Ekle(string dosya, params string[] satirlar)
    {
        var yol = Path.Combine(Ortam.Windows, dosya);
        // Only the first snapshot per file is kept, so repeated Ekle calls still restore the
        // original content.
        if (!_eski.Any(e => e.Dosya == yol)) _eski.Add((yol, File.Exists(yol) ? File.ReadAllText(yol) : null));
        File.AppendAllLines(yol, satirlar);
        return this;
    }

    /// <summary>Oturum satırı; süreler şimdiden geriye, null: yok.</summary>
    public static string Oturum(uint id, string kim, bool kopuk, TimeSpan giris, TimeSpan? kopma = null, TimeSpan? son = null) =>
        $"{id}|{kim}|{(kopuk ? "Disconnected" : "Active")}|{Saniye(giris)}|{Saniye(kopma)}|{Saniye(son)}";

    /// <summary>
    /// A negative span gives a time in the future, because the span is subtracted from now.
    /// </summary>
    private static long Saniye(TimeSpan? once) => once == null ? 0 : DateTimeOffset.UtcNow.Add(-once.Value).ToUnixTimeSeconds();

    public static bool Var(string dosya, string parca) =>
        File.Exists(Path.Combine(Ortam.Windows, dosya)) && File.ReadAllText(Path.Combine(Ortam.Windows, dosya)).Contains(parca);

    /// <summary>Kayıt defterine (stand-in klasörü) tek değer yazar; anahtar test bitince silinir.</summary>
    public SahteWindows Deger(string anahtar, string ad, string tur, string deger)
    {
        // The key is lower-cased and split on backslashes into folders under LocalMachine. For
        // example, ...\ProfileList becomes .../software/microsoft/windows
        // nt/currentversion/profilelist.
        var yol = Path.Combine([Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")!, "LocalMachine", .. anahtar.ToLowerInvariant().Split('\\')]);
        Directory.CreateDirectory(yol);
        // Overwrites values.xml, so each key holds only the last value written to it.
        File.WriteAllText(Path.Combine(yol, "values.xml"), $"""<values><value name="{ad}" type="{tur}">{deger}</value></values>""");
        _anahtarlar.Add(yol);
        return this;
    }

    public void Dispose()
    {
        foreach (var (dosya, eski) in _eski)
            if (eski == null) File.Delete(dosya); else File.WriteAllText(dosya, eski);
        // Key folders are deleted recursively; the parent folders created above them stay.
        foreach (var anahtar in _anahtarlar.Where(Directory.Exists)) Directory.Delete(anahtar, true);
    }
}

public class WindowsTests
{
    [Fact]
    public void Dogrula_DogruParola_GruplarlaGecer_YanlisParolaGecmez()
    {
        // The password may contain colons, since the group list comes after the last colon. An
        // empty last field means no groups.
        using var w = new SahteWindows().Ekle("hesaplar", "ayse:Gizli:1:Muhasebe,Users", "veli:x:");

        // A domain prefix and the user name's case are ignored, but the password is
        // case-sensitive.
        var sonuc = WindowsGiris.Dogrula("FIRMA\\Ayse", "Gizli:1");
        Assert.True(sonuc.Basarili);
        Assert.Equal(["Muhasebe", "Users"], sonuc.Gruplar);
        Assert.False(WindowsGiris.Dogrula("ayse", "gizli:1").Basarili);
        Assert.Empty(WindowsGiris.Dogrula("veli", "x").Gruplar);
    }

    [Fact]
    public void Hesaplar_KullanicilarVeGruplarListelenir()
    {
        using var w = new SahteWindows().Ekle("hesaplar", "ayse:p:Muhasebe,Users", "veli:p:Users").Ekle("gruplar", "Administrators");

        Assert.Equal(["ayse", "veli"], WindowsHesaplari.Listele());
        // Groups come first from the account lines in first-seen order, then from the gruplar
        // file; Users appears once despite being listed twice.
        Assert.Equal(["Muhasebe", "Users", "Administrators"], WindowsHesaplari.Gruplar());
    }

    [Fact]
    public void OturumServisi_ListelerVeKapatir()
    {
        var giris = TimeSpan.FromMinutes(30);
        using var w = new SahteWindows().Ekle("oturumlar",
            SahteWindows.Oturum(2, "ayse", false, giris, son: TimeSpan.FromMinutes(1)),
            SahteWindows.Oturum(3, "veli", true, giris, kopma: TimeSpan.FromMinutes(5)));

        // Sessions come back in file order. A zero last-input time reads as a null SonGirdi.
        var liste = OturumServisi.Listele();
        Assert.Equal([2u, 3u], liste.Select(o => o.Kimlik));
        Assert.Equal("ayse", liste[0].Kullanici);
        Assert.False(liste[0].Kopuk);
        Assert.True(liste[1].Kopuk);
        Assert.InRange((DateTimeOffset.Now - liste[0].Giris!.Value).TotalMinutes, 29.9, 30.1);
        Assert.InRange((DateTimeOffset.Now - liste[1].KopmaZamani!.Value).TotalMinutes, 4.9, 5.1);
        Assert.Null(liste[1].SonGirdi);

        // Closing succeeds once; a second close of the same id reports false, since the session is
        // gone.
        Assert.True(OturumServisi.Kapat(2));
        Assert.False(OturumServisi.Kapat(2));
        Assert.Equal([3u], OturumServisi.Listele().Select(o => o.Kimlik));
    }
}
