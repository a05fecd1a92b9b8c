using System.IO.Compression;
using System.Security.Cryptography;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;

namespace EvleBex.Tests;

public class GuncellemeTests
{
    /// <summary>
    /// Hash of the bytes "paket"; files whose content differs will not match it.
    /// </summary>
    private static readonly string Ozet = Convert.ToHexString(SHA256.HashData("paket"u8)).ToLowerInvariant();

    private static string Klasor => Directory.CreateDirectory(Path.Combine(Sunucu.Klasor, "guncelleme")).FullName;

    private static GuncellemeIstemci Istemci(string duyuru, List<string> gunluk)
    {
        // A unique file name per call stops tests from overwriting each other's announcements.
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
        // This content differs from "paket", so its hash cannot match Ozet.
        File.WriteAllText(Path.Combine(Klasor, paket), "degistirilmis paket");
        var gunluk = new List<string>();
        using var istemci = Istemci($$"""{ "surum": "99.0", "adres": "{{paket}}", "sha256": "{{Ozet}}" }""", gunluk);

        Assert.False(await istemci.DenetleAsync(default));
        Assert.Contains(gunluk, s => s.Contains("dogrulanamadi") && s.Contains("calistirilmadi"));
        // A package that fails the check must not be left in the temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "eldatia-guncelleme", paket)));
    }

    [Fact]
    public async Task Denetle_ZipiAcarIcindekiKurulumuBaslatirKurulumsuzuReddeder()
    {
        var gunluk = new List<string>();
        async Task<bool> Denetle(string ad, string icerik)
        {
            var paket = Path.Combine(Klasor, $"paket-{Guid.NewGuid():N}.zip");
            using (var zip = ZipFile.Open(paket, ZipArchiveMode.Create))
            {
                var giris = zip.CreateEntry(ad);
                giris.ExternalAttributes = 0b111_101_101 << 16; // rwxr-xr-x, as zip keeps it on Unix
                using var yazici = new StreamWriter(giris.Open());
                yazici.Write(icerik);
            }
            // The announced hash covers the whole zip file.
            var ozet = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(paket))).ToLowerInvariant();
            using var istemci = Istemci($$"""{ "surum": "99.0", "adres": "{{Path.GetFileName(paket)}}", "sha256": "{{ozet}}" }""", gunluk);
            return await istemci.DenetleAsync(default);
        }

        // A zip without the installer is refused.
        Assert.False(await Denetle("benioku.txt", "kurulum yok"));
        Assert.Contains(gunluk, s => s.Contains("EldaTia.Kurulum.exe yok") && s.Contains("calistirilmadi"));

        // A Windows .exe can't start here, so the stand-in installer is a script that leaves its arguments beside it.
        Assert.True(await Denetle("EldaTia.Kurulum.exe", "#!/bin/sh\necho \"$@\" > \"$0.calisti\"\n"));
        var iz = Path.Combine(Path.GetTempPath(), "eldatia-guncelleme", "paket", "EldaTia.Kurulum.exe.calisti");
        // The installer must be called with only "/sessiz". It runs without being awaited, hence
        // the 10-second wait.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(iz) && File.ReadAllText(iz).Trim() == "/sessiz", 10000));
    }
}
