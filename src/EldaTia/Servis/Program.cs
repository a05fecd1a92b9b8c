/*
 * Runs a web service that publishes the portal and runs background loops for the license, updates,
 * session limits and a session watchdog. Main resolves the settings path and data folder, opens
 * the log, and then either sends one test notification and exits or builds a generic host around
 * WebServisi, registered as a Windows service unless console mode is asked for. WebServisi starts
 * the portal under a linked token and starts the four loops without awaiting them. Only the end of
 * the license or update loop stops the portal. All loops share the settings read at startup; only
 * the watchdog re-reads the settings file.
 */
using System.Runtime.InteropServices;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Guncelleme;
using EvleBex.Core.Lisans;
using EvleBex.Core.Oturumlar;
using EvleBex.Servis;

namespace EldaTia.Servis;

/// <summary>
/// EvleBex Web servis uygulaması: portalı yayımlar; lisansı, güncellemeleri ve
/// oturumları periyodik olarak denetler.
/// <code>
///   EldaTia                       # servis olarak çalışır
///   EldaTia --konsol              # konsol olarak çalışır
///   EldaTia --ayar yol            # ayar dosyası farklı yerden verilir
///   EldaTia --deneme-bildir olay  # deneme bildirimi gönderir ve çıkar
/// </code>
/// </summary>
internal static class Program
{
    public const string ServisAdi = "EldaTia";

    public static string VarsayilanKlasor { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Progress", "EldaTia");

    public static string VarsayilanAyarYolu { get; } = Path.Combine(VarsayilanKlasor, "ayarlar.json");

    private static int Main(string[] args)
    {
        var ayarYolu = Deger(args, "--ayar") ?? VarsayilanAyarYolu;
        var konsol = args.Any(a => a.Equals("--konsol", StringComparison.OrdinalIgnoreCase));

        Urun.Bildir("eldatia", "EvleBex Web", ServisAdi);

        var ayar = Ayarlar.Oku(ayarYolu, out var ayarUyarisi);
        // When the settings leave the data folder at the library default, it is replaced with this
        // program's own folder under common application data; any other configured folder is kept.
        if (ayar.VeriKlasoru.Equals(Ayarlar.VarsayilanKlasor, StringComparison.OrdinalIgnoreCase))
            ayar.VeriKlasoru = VarsayilanKlasor;

        // The log is opened only after the data folder is final, so servis.log lands in the folder
        // actually used; a warning from reading the settings can only be written after this point.
        var gunluk = new Gunluk(Path.Combine(ayar.VeriKlasoru, "servis.log"), konsol);
        if (ayarUyarisi != null) gunluk.Yaz("UYARI: " + ayarUyarisi);

        // A test notification returns before any host is built, so the process exits with that
        // method's code and no service starts.
        if (Deger(args, "--deneme-bildir") is { } olay)
            return DenemeBildir(ayar, gunluk, olay);

        var isYapici = Host.CreateApplicationBuilder();
        // A factory is used so the already-read settings, log and settings path are handed over
        // directly instead of being resolved from the container.
        isYapici.Services.AddHostedService(_ => new WebServisi(ayar, gunluk, ayarYolu));
        if (!konsol)
            isYapici.Services.AddWindowsService(secenek => secenek.ServiceName = ServisAdi);

        try
        {
            // Run blocks until the host stops; an exception escaping it is logged and gives exit
            // code 1 instead of 0.
            isYapici.Build().Run();
            return 0;
        }
        catch (Exception e)
        {
            gunluk.Yaz("Servis durdu: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// <c>--deneme-bildir olay</c> ile verilen olay için tek bir deneme bildirimi gönderir.
    /// Gönderildiyse 0, gönderilemediyse 2, hata olursa 1 döner.
    /// </summary>
    private static int DenemeBildir(Ayarlar ayar, Gunluk gunluk, string olay)
    {
        // The event name is normalised first, so the log line and the notification both use the
        // corrected value.
        olay = DenemeOlay.Duzelt(olay);
        try
        {
            using var bildirici = DenemeBildirici.Kur(ayar);
            // Main is synchronous, so the result is awaited by blocking; no user store is passed
            // (null) and the default token means the send cannot be cancelled.
            var gonderildi = bildirici.BildirAsync(ayar, null, DateTimeOffset.Now, olay, default)
                .GetAwaiter().GetResult();
            gunluk.Yaz($"Deneme bildirimi ({olay}): {(gonderildi ? "gonderildi." : "gonderilemedi.")}");
            return gonderildi ? 0 : 2;
        }
        catch (Exception e)
        {
            gunluk.Yaz($"Deneme bildirimi ({olay}) hatasi: {e.GetType().Name}: {e.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Returns the argument that follows the first case-insensitive match of the key, or null. For
    /// ["--ayar"] the index is 0 and 0+1 &gt;= 1, so the result is null.
    /// </summary>
    private static string? Deger(string[] args, string anahtar)
    {
        var i = Array.FindIndex(args, a => a.Equals(anahtar, StringComparison.OrdinalIgnoreCase));
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }
}

/// <summary>Portalı yayımlar ve lisansı periyodik denetler.</summary>
internal sealed class WebServisi : BackgroundService
{
    private readonly Ayarlar ayar;
    private readonly Gunluk gunluk;
    private readonly string ayarYolu;

    public WebServisi(Ayarlar ayar, Gunluk gunluk, string ayarYolu)
    {
        this.ayar = ayar;
        this.gunluk = gunluk;
        this.ayarYolu = ayarYolu;
    }

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        gunluk.Yaz($"--- EvleBex Web basladi (surum {Ayarlar.Surum}, " +
               $"veri: {ayar.VeriKlasoru})");

        // The portal gets its own linked source, so it stops either when the host stops or when
        // ExecuteAsync cancels it after a loop ends.
        using var portalDurdur = CancellationTokenSource.CreateLinkedTokenSource(durdur);
        var portal = new WebPortali(ayar, gunluk, ayarYolu).CalistirAsync(portalDurdur.Token);

        var lisans  = LisansDongusuAsync(durdur);
        var guncel  = GuncellemeDongusuAsync(durdur);
        var oturumSiniri = OturumSiniriDongusuAsync(durdur);
        var bekci = BekciDongusuAsync(durdur);

        // Only the license and update loops are awaited. The session loops end on their own when
        // the stop token fires.
        await Task.WhenAny(lisans, guncel).ConfigureAwait(false);
        portalDurdur.Cancel();
        // Cancellation is the expected way for the portal to end, so it is swallowed here.
        try { await portal.ConfigureAwait(false); } catch (OperationCanceledException) { }
        gunluk.Yaz("--- EvleBex Web durdu" + (durdur.IsCancellationRequested ? " (durdurma istendi)" : ""));
    }

    private async Task LisansDongusuAsync(CancellationToken durdur)
    {
        // The interval is bounded: a setting of 2 becomes 5 minutes and 3000 becomes 1440, one
        // day.
        var aralik = TimeSpan.FromMinutes(Math.Clamp(ayar.BildirimDakika, 5, 1440));
        while (!durdur.IsCancellationRequested)
        {
            try
            {
                // The user store is opened fresh each round and disposed at the end of the round.
                using var depo = KullaniciDeposu.Ac(ayar);
                if (ayar.Kurulu)
                {
                    using var yonetici = LisansYonetici.Kur(ayar, depo);
                    var sonuc = await yonetici.DogrulaAsync(true, durdur).ConfigureAwait(false);
                    gunluk.Yaz($"Lisans: {sonuc.Kaynak}, calisabilir: {sonuc.Calisabilir}" +
                           (sonuc.Cevap?.KullaniciMesaji() is { } mesaj ? " - " + mesaj : ""));
                }
                else
                {
                    gunluk.Yaz(Deneme.Kur(ayar).Durum(DateTimeOffset.Now).Mesaj);
                    using var bildirici = DenemeBildirici.Kur(ayar);
                    await bildirici.BildirAsync(ayar, depo, DateTimeOffset.Now, "durum", durdur).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                gunluk.Yaz("Lisans turu basarisiz: " + e.GetType().Name + ": " + e.Message);
            }

            // The delay comes after each round, so the first check happens as soon as the service
            // starts.
            try { await Task.Delay(aralik, durdur).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task BekciDongusuAsync(CancellationToken durdur)
    {
        var bekci = new OturumBekcisi(ayar, gunluk.Yaz);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), durdur).ConfigureAwait(false);
            while (!durdur.IsCancellationRequested)
            {
                try
                {
                    // The settings file is re-read every minute, so changes to it reach the
                    // watchdog without a restart, unlike the other loops.
                    bekci.AyarYenile(Ayarlar.Oku(ayarYolu));
                    bekci.Denetle();
                }
                catch (Exception e)
                {
                    gunluk.Yaz("Oturum bekcisi: " + e.GetType().Name + ": " + e.Message);
                }
                await Task.Delay(TimeSpan.FromMinutes(1), durdur).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task OturumSiniriDongusuAsync(CancellationToken durdur)
    {
        // A limit of zero or less disables this loop; the limit and exempt accounts come from the
        // startup settings.
        if (ayar.WebAzamiOturum <= 0) return;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(45), durdur).ConfigureAwait(false);
            while (!durdur.IsCancellationRequested)
            {
                try { OturumSiniri.Uygula(ayar.WebAzamiOturum, ayar.MuafHesaplar, null, gunluk.Yaz); }
                catch (Exception e)
                {
                    gunluk.Yaz("Oturum siniri uygulanamadi: " + e.GetType().Name + ": " + e.Message);
                }
                await Task.Delay(TimeSpan.FromSeconds(60), durdur).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task GuncellemeDongusuAsync(CancellationToken durdur)
    {
        if (ayar.GuncellemeKipi == GuncellemeKipi.Kapali)
        {
            gunluk.Yaz("Guncelleme denetimi kapali.");
            // When updates are off, this loop still waits until stop. If it returned at once, the
            // WhenAny in ExecuteAsync would complete and shut the portal down.
            try { await Task.Delay(Timeout.Infinite, durdur).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            return;
        }
        using var istemci = new GuncellemeIstemci(ayar, gunluk.Yaz);
        // The interval is bounded: 0 becomes 1 hour and 200 becomes 168 hours.
        var aralik = TimeSpan.FromHours(Math.Clamp(ayar.GuncellemeSaat, 1, 168));

        try { await Task.Delay(TimeSpan.FromMinutes(2), durdur).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!durdur.IsCancellationRequested)
        {
            try
            {
                // A true result ends the loop, which completes the WhenAny and stops the portal.
                // Only cancellation is caught here, and any other exception also ends this task.
                if (await istemci.DenetleAsync(durdur).ConfigureAwait(false))
                {
                    gunluk.Yaz("Guncelleme uygulaniyor; servis birazdan durdurulacak.");
                    return;
                }
            }
            catch (OperationCanceledException) { break; }

            try { await Task.Delay(aralik, durdur).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
