/*
 * Checks for an update and installs it in strict order: DenetleAsync first calls DuyuruAlAsync,
 * then IndirAsync, then hashes, extracts and launches. Both network requests go through the one
 * HttpClient held in _istemci, which Dispose releases. Every failure is logged through the gunluk
 * callback and turned into a null or false result. The only exceptions that reach the caller are
 * those thrown after the caller's own token was cancelled.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Guncelleme;

/// <summary>
/// Güncelleme: ayarlardaki adresten duyuruyu alır; daha yeni sürüm varsa paketi (kurulum klasörünün
/// zip'i) indirir, duyurudaki SHA-256 ile doğrular, açar ve içindeki kurulumu sessiz başlatır. Özet
/// tutmayan paket çalıştırılmaz, silinir; içinde kurulum olmayan paket de çalıştırılmaz.
/// </summary>
public sealed class GuncellemeIstemci : IDisposable
{
    private readonly Ayarlar ayar;
    private readonly Action<string> gunluk;
    /// <summary>
    /// Shared by the announcement request and the package download, so it must not be disposed
    /// while either is running.
    /// </summary>
    private readonly HttpClient _istemci = new() { Timeout = TimeSpan.FromMinutes(10) };

    public GuncellemeIstemci(Ayarlar ayar, Action<string> gunluk)
    {
        this.ayar = ayar;
        this.gunluk = gunluk;
    }

    /// <summary>Duyuruyu getirir; alınamaz ya da okunamazsa null.</summary>
    public async Task<GuncellemeDuyurusu?> DuyuruAlAsync(CancellationToken iptal = default)
    {
        try
        {
            // An empty or relative setting makes this constructor throw. The catch below then logs
            // it and returns null.
            var adres = new Uri(ayar.GuncellemeAdresi);
            using var yanit = await _istemci.GetAsync(adres, iptal).ConfigureAwait(false);
            yanit.EnsureSuccessStatusCode();
            // The announcement's own address is passed so that a relative "adres" resolves against
            // it. Malformed JSON also ends in the catch below.
            return GuncellemeDuyurusu.Oku(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false), adres);
        }
        // HttpClient's timeout also ends here; only the caller's cancellation goes up.
        catch (Exception e) when (!iptal.IsCancellationRequested)
        {
            gunluk("Guncelleme duyurusu alinamadi: " + e.Message);
            return null;
        }
    }

    /// <summary>Yeni sürüm indirildi, doğrulandı ve kurulumu başlatıldıysa true.</summary>
    public async Task<bool> DenetleAsync(CancellationToken iptal, IProgress<GuncellemeIlerleme>? ilerleme = null)
    {
        var duyuru = await DuyuruAlAsync(iptal).ConfigureAwait(false);
        // A null announcement was already logged inside DuyuruAlAsync. Only an invalid one is
        // logged here, and a same-or-older version returns false without a log line.
        if (duyuru is null || !duyuru.Gecerli || !duyuru.DahaYeni(Ayarlar.Surum))
        {
            if (duyuru is { Gecerli: false }) gunluk("Guncelleme duyurusu gecersiz.");
            return false;
        }
        gunluk($"Guncelleme: yeni surum {duyuru.Surum} indiriliyor.");
        // A fixed folder under the temp path, so each run reuses and overwrites the previous run's
        // files.
        var klasor = Path.Combine(Path.GetTempPath(), Urun.Kod + "-guncelleme");
        // Gecerli has already guaranteed Adres is not null. For example, ".../guncelleme.zip"
        // saves as guncelleme.zip, while an address ending in "/" has an empty file name and falls
        // back to paket.zip.
        var dosya = Path.Combine(klasor, Path.GetFileName(duyuru.Adres!.LocalPath) is { Length: > 0 } ad ? ad : "paket.zip");
        try
        {
            Directory.CreateDirectory(klasor);
            await IndirAsync(duyuru.Adres, dosya, ilerleme, iptal).ConfigureAwait(false);
            ilerleme?.Report(new GuncellemeIlerleme("Doğrulanıyor", 100));
            string ozet;
            // Formats the hash as lowercase hex without dashes to match the form Oku gave Sha256.
            // For example, bytes AB 01 become "AB-01", then "ab01".
            using (var sha = SHA256.Create())
            using (var akis = File.OpenRead(dosya))
                ozet = BitConverter.ToString(sha.ComputeHash(akis)).Replace("-", "").ToLowerInvariant();
            if (ozet != duyuru.Sha256)
            {
                gunluk($"Guncelleme paketi dogrulanamadi (SHA-256 {ozet}, duyuru {duyuru.Sha256}); calistirilmadi.");
                File.Delete(dosya);
                return false;
            }
            var paket = Path.Combine(klasor, "paket");
            // ZipFile.ExtractToDirectory throws when target files already exist, so files left by
            // an earlier run are removed first.
            if (Directory.Exists(paket)) Directory.Delete(paket, true);
            ZipFile.ExtractToDirectory(dosya, paket);
            // The installer must sit at the root of the archive; a copy inside a subfolder is not
            // found.
            var kurulum = Path.Combine(paket, "EldaTia.Kurulum.exe");
            if (!File.Exists(kurulum))
            {
                gunluk("Guncelleme paketinde EldaTia.Kurulum.exe yok; calistirilmadi.");
                File.Delete(dosya);
                return false;
            }
            ilerleme?.Report(new GuncellemeIlerleme("Kurulum başlatılıyor", 100));
            // The installer is not waited for, so true means it was started, not that it finished.
            Process.Start(new ProcessStartInfo(kurulum, "/sessiz") { UseShellExecute = false, WorkingDirectory = paket });
            gunluk($"Guncelleme: {duyuru.Surum} kurulumu baslatildi.");
            return true;
        }
        catch (Exception e) when (!iptal.IsCancellationRequested)
        {
            gunluk("Guncelleme yapilamadi: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    private async Task IndirAsync(Uri adres, string dosya, IProgress<GuncellemeIlerleme>? ilerleme, CancellationToken iptal)
    {
        using var yanit = await _istemci.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead, iptal).ConfigureAwait(false);
        yanit.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length. The test toplam > 0 then fails
        // and the percentage is reported as -1.
        var toplam = yanit.Content.Headers.ContentLength;
        using var kaynak = await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var hedef = File.Create(dosya);
        var tampon = new byte[81920];
        long alinan = 0;
        int okunan;
        while ((okunan = await kaynak.ReadAsync(tampon, 0, tampon.Length, iptal).ConfigureAwait(false)) > 0)
        {
            await hedef.WriteAsync(tampon, 0, okunan, iptal).ConfigureAwait(false);
            alinan += okunan;
            // For example, 40960 bytes received of 163840 reports 40960 * 100 / 163840 = 25.
            ilerleme?.Report(new GuncellemeIlerleme("İndiriliyor", toplam > 0 ? (int)(alinan * 100 / toplam) : -1));
        }
    }

    public void Dispose() => _istemci.Dispose();
}
