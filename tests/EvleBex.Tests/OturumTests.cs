using EvleBex.Core.Ayar;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Web;

namespace EvleBex.Tests;

public class OturumTests
{
    private static readonly DateTimeOffset Simdi = DateTimeOffset.Now;

    /// <summary>
    /// Minutes are relative to Simdi. Giving kopmaDk marks the session as disconnected at that
    /// offset.
    /// </summary>
    private static OturumBilgisi O(uint id, string kim, int girisDk = -60, int? kopmaDk = null) =>
        new(id, kim, kopmaDk != null, Simdi.AddMinutes(girisDk), kopmaDk == null ? null : Simdi.AddMinutes(kopmaDk.Value), null);

    /// <summary>
    /// Session ids still held by the fake Windows after the step under test.
    /// </summary>
    private static List<uint> Kalanlar() => [.. OturumServisi.Listele().Select(o => o.Kimlik)];

    [Fact]
    public void Iz_SekmeYeniOturumlaEslesir_BirakinceKimligiVerir_BaskasininOturumuKapatilamaz()
    {
        var iz = new PortalOturumIzi();
        iz.Ac("FIRMA\\Ayse", [O(1, "ayse")], Simdi, "s1");

        // Session 5 is new but belongs to veli, not to the tab's user, so the tab is not matched.
        Assert.False(iz.Ogren("s1", [O(1, "ayse"), O(5, "veli", 1)], out _, out var durum));
        Assert.NotEqual("biliniyor", durum);
        List<OturumBilgisi> sonra = [O(1, "ayse"), O(5, "veli", 1), O(7, "ayse", 1)];
        // Session 1 already existed at Ac, so the only new session for ayse, 7, is the match.
        Assert.True(iz.Ogren("s1", sonra, out uint kimlik, out _));
        Assert.Equal(7u, kimlik);
        // A tab matches once; later calls return false with "biliniyor".
        Assert.False(iz.Ogren("s1", sonra, out _, out durum));
        Assert.Equal("biliniyor", durum);

        Assert.Equal(7u, iz.Birak("s1", sonra));
        // Birak hands the id out once; a second release of the same tab gives null.
        Assert.Null(iz.Birak("s1", sonra));
        Assert.True(PortalOturumIzi.Kapatilabilir(sonra, 7, "ayse"));
        // Session 5 is veli's, so ayse may not close it.
        Assert.False(PortalOturumIzi.Kapatilabilir(sonra, 5, "ayse"));
    }

    [Fact]
    public void Iz_IkiAdayVarsaEslesmez()
    {
        var iz = new PortalOturumIzi();
        iz.Ac("ayse", [], Simdi, "s1");
        // Two new sessions for the same user are ambiguous, so neither is matched or released.
        Assert.False(iz.Ogren("s1", [O(6, "ayse", 1), O(7, "ayse", 1)], out _, out _));
        Assert.Null(iz.Birak("s1", [O(6, "ayse", 1), O(7, "ayse", 1)]));
    }

    [Fact]
    public void Iz_KopukKalan_SabirDolunca_BirKezBildirilir()
    {
        var iz = new PortalOturumIzi();
        iz.Ac("ayse", [], Simdi.AddMinutes(-10), "s1");
        Assert.True(iz.Ogren("s1", [O(7, "ayse", -9)], out _, out _));

        // Patience is 2 minutes. A session that is not disconnected, or was disconnected only 1
        // minute ago, is not reported.
        Assert.Empty(iz.KopukKalanlar([O(7, "ayse", -9)], TimeSpan.FromMinutes(2)));
        Assert.Empty(iz.KopukKalanlar([O(7, "ayse", -9, kopmaDk: -1)], TimeSpan.FromMinutes(2)));
        // Disconnected 3 minutes ago is past the 2-minute patience, so 7 is reported.
        Assert.Equal([7u], iz.KopukKalanlar([O(7, "ayse", -9, kopmaDk: -3)], TimeSpan.FromMinutes(2)));
        // A session already reported is not reported again.
        Assert.Empty(iz.KopukKalanlar([O(7, "ayse", -9, kopmaDk: -3)], TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void Sinir_EnEskiyiKapatir_MuafaDokunmaz()
    {
        var s = TimeSpan.FromMinutes(1);
        using var w = new SahteWindows().Ekle("oturumlar",
            SahteWindows.Oturum(11, "ayse", false, 3 * s), SahteWindows.Oturum(12, "ayse", true, 9 * s, s),
            SahteWindows.Oturum(13, "ayse", false, 5 * s), SahteWindows.Oturum(14, "admin", false, 9 * s),
            SahteWindows.Oturum(15, "admin", false, 8 * s));
        var gunluk = new List<string>();

        // The limit is 2 per user. ayse has three sessions, so only #12, her oldest, is closed and
        // logged. The exempt name matches "admin" despite the domain and case.
        OturumSiniri.Uygula(2, ["FIRMA\\Admin"], null, gunluk.Add);

        Assert.Equal([11u, 13u, 14u, 15u], Kalanlar());
        Assert.Contains("#12", Assert.Single(gunluk));
    }

    [Fact]
    public void TekOturum_YalnizKisitAcikkenVeOturumVarkenUyarir()
    {
        List<OturumBilgisi> oturumlar = [O(3, "ayse")];
        const string Ts = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        // With the registry value at 0, no warning is given even though ayse has a session.
        using var w = new SahteWindows().Deger(Ts, "fSingleSessionPerUser", "int", "0");
        Assert.Null(TekOturum.Engel("ayse", oturumlar));
        w.Deger(Ts, "fSingleSessionPerUser", "int", "1");
        // The domain prefix and letter case are ignored when the name is matched to "ayse".
        Assert.NotNull(TekOturum.Engel("FIRMA\\AYSE", oturumlar));
        // veli has no session, so there is nothing to warn about.
        Assert.Null(TekOturum.Engel("veli", oturumlar));
    }

    [Fact]
    public void Bekci_BostaVeKopukKalaniKapatir_EtkinOlaniBirakir()
    {
        var dk = TimeSpan.FromMinutes(1);
        using var w = new SahteWindows().Ekle("oturumlar",
            SahteWindows.Oturum(21, "ayse", false, 90 * dk, son: 40 * dk),
            SahteWindows.Oturum(22, "veli", false, 90 * dk, son: dk),
            SahteWindows.Oturum(23, "can", true, 90 * dk, kopma: 20 * dk),
            SahteWindows.Oturum(24, "can", true, 90 * dk, kopma: 5 * dk));
        var gunluk = new List<string>();

        // Idle limit is 30 minutes, disconnected limit 10. #21 (idle 40) and #23 (disconnected 20)
        // are closed; #22 (idle 1) and #24 (disconnected 5) stay, giving two log lines.
        new OturumBekcisi(new Ayarlar { OturumBostaDakika = 30, OturumKopukDakika = 10 }, gunluk.Add).Denetle();

        Assert.Equal([22u, 24u], Kalanlar());
        Assert.Equal(2, gunluk.Count);
    }

    [Fact]
    public void DosyaKapisi_SonradanYazilanDosyaYalnizSekmesineBirKezSunulur()
    {
        var simdi = DateTimeOffset.Now;   // file times are compared with the real clock
        var profiller = Ortam.GeciciKlasor();
        var belgeler = Directory.CreateDirectory(Path.Combine(profiller, "ayse", "Documents")).FullName;
        using var w = new SahteWindows().Deger(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProfilesDirectory", "expand", profiller);
        var eski = Path.Combine(belgeler, "eski.txt");
        File.WriteAllText(eski, "");
        // The file's write time falls before the tab's opening moment, so it is never offered.
        File.SetLastWriteTime(eski, DateTime.Now.AddMinutes(-5));
        var kapi = new DosyaKapisi();
        var klasorler = DosyaKapisi.Klasorler("FIRMA\\Ayse");
        Assert.Equal([belgeler], klasorler);
        // The opening moment is one minute back, so rapor.xlsx, written afterwards, counts as new.
        Assert.True(kapi.Ac("s1", "ayse", klasorler, simdi.AddMinutes(-1)));
        kapi.Ac("s2", "ayse", klasorler, simdi.AddMinutes(-1));
        File.WriteAllText(Path.Combine(belgeler, "rapor.xlsx"), "x");

        var (anahtar, ad) = kapi.Siradaki("s1", "ayse", simdi.AddSeconds(5))!.Value;
        Assert.Equal("rapor.xlsx", ad);
        // Each new file is offered once per tab.
        Assert.Null(kapi.Siradaki("s1", "ayse", simdi.AddSeconds(5)));
        Assert.Equal(Path.Combine(belgeler, "rapor.xlsx"), kapi.Yol("s1", "ayse", anahtar));
        // The key resolves only for the tab and user it was given to.
        Assert.Null(kapi.Yol("s2", "ayse", anahtar));
        Assert.Null(kapi.Yol("s1", "veli", anahtar));
        // veli has no opened tab, so nothing is offered.
        Assert.Null(kapi.Siradaki("s2", "veli", simdi.AddSeconds(5)));
    }
}
