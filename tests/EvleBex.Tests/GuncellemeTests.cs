using System.Security.Cryptography;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;

namespace EvleBex.Tests;

public class GuncellemeTests
{
    private static readonly string Ozet = Convert.ToHexString(SHA256.HashData("paket"u8)).ToLowerInvariant();

    private static string Klasor => Directory.CreateDirectory(Path.Combine(Sunucu.Klasor, "guncelleme")).FullName;

    private static GuncellemeIstemci Istemci(string duyuru, List<string> gunluk)
    {
        var ad = $"duyuru-{Guid.NewGuid():N}.json";
        File.WriteAllText(Path.Combine(Klasor, ad), duyuru);
        return new GuncellemeIstemci(new Ayarlar { GuncellemeAdresi = $"{Sunucu.HttpAdres}/guncelleme/{ad}" }, gunluk.Add);
    }

    [Theory]
    [InlineData("99.0", true, true)]
    [InlineData("0.9.1", true, false)]
    [InlineData("yeni", false, false)]
    public async Task DuyuruAl_SurumuKarsilastirir(string surum, bool gecerli, bool dahaYeni)
    {
        using var istemci = Istemci($$"""{ "surum": "{{surum}}", "adres": "p.exe", "sha256": "{{Ozet}}", "notlar": "n" }""", []);
        var duyuru = await istemci.DuyuruAlAsync();

        Assert.Equal(gecerli, duyuru!.Gecerli);
        Assert.Equal(dahaYeni, duyuru.DahaYeni(Ayarlar.Surum));
    }

    [Fact]
    public async Task Denetle_OzetiTutmayanPaketCalistirilmaz()
    {
        var paket = $"paket-{Guid.NewGuid():N}.exe";
        File.WriteAllText(Path.Combine(Klasor, paket), "degistirilmis paket");
        var gunluk = new List<string>();
        using var istemci = Istemci($$"""{ "surum": "99.0", "adres": "{{paket}}", "sha256": "{{Ozet}}" }""", gunluk);

        Assert.False(await istemci.DenetleAsync(default));
        Assert.Contains(gunluk, s => s.Contains("dogrulanamadi") && s.Contains("calistirilmadi"));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "eldatia-guncelleme", paket)));
    }
}
