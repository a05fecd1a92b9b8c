/*
 * Uninstalls the product by stopping and deleting the service, closing any open management
 * consoles, removing the firewall rules, the scheduled task, the Start menu shortcuts and the
 * registry keys, and then deleting the program folder. The data folder is deleted only when the
 * options ask for it. Folder paths are read from the registry before its keys are removed, so
 * later steps still know where the install went. Each step reports failures through Ortak warnings
 * and carries on rather than aborting.
 */
using Microsoft.Win32;

namespace EvleBex.Kurulum;

/// <summary>Servisi ve dosyaları geri alır; portal verisi siz istemedikçe durur.</summary>
internal static class Kaldirma
{
    public static int Calistir(Secenekler s)
    {
        // Kayıtlı yollar önce: varsayılan yolu silmek, başka yere yapılmış gerçek kurulumu bırakmak olur.
        var hedef = KayitliDeger("Kurulum") ?? s.Hedef;
        var veri = KayitliDeger("Veri") ?? s.Veri;

        Ortak.Adim("Servis");
        if (Ortak.ServisVar())
        {
            Ortak.Sc("stop EldaTia");
            // After the wait times out the uninstall still continues; only a warning is shown,
            // because the file deletion later may then fail.
            if (!Ortak.ServisDurmasiniBekle(TimeSpan.FromSeconds(45)))
                Ortak.Uyari("Servis 45 saniyede durmadi; dosyalar kilitli kalabilir.");
            var sil = Ortak.Sc("delete EldaTia");
            Ortak.Yaz(sil.cikis == 0 ? "Servis kaldirildi: EldaTia" : "Servis kaldirilamadi: " + sil.cikti);
        }
        else
        {
            Ortak.Yaz("Servis zaten yok.");
        }

        // SurecleriBitir returns a count, and a message is written only when at least one console
        // was actually closed.
        var acik = Ortak.SurecleriBitir(["EldaTia.Yonetim"]);
        if (acik > 0) Ortak.Yaz($"{acik} acik yonetim konsolu kapatildi.");

        Ortak.Adim("Guvenlik duvari kurallari");
        foreach (var kural in new[] { "EvleBex Web - web portali", "EvleBex Web - web gecidi" })
        {
            // Any non-zero exit code from netsh is reported as the rule being already absent.
            var sonuc = Ortak.Calistir("netsh.exe", $"advfirewall firewall delete rule name=\"{kural}\"", 60000);
            Ortak.Yaz(sonuc.cikis == 0 ? "Silindi: " + kural : "Zaten yok: " + kural);
        }

        // Sertifika yenileme görevi: ürün kalkıyor, zamanlanmış görev arkada boş yere koşmasın.
        if (Ortak.GorevVar())
        {
            Ortak.Adim("Sertifika yenileme gorevi");
            var gorev = Ortak.Schtasks("/Delete /TN \"EldaTia sertifika yenileme\" /F");
            Ortak.Yaz(gorev.cikis == 0 ? "Silindi: EldaTia sertifika yenileme" : "Silinemedi: " + gorev.cikti);
        }

        Ortak.Adim("Baslat menusu");
        foreach (var kisayol in new[] { "EvleBex Web Yonetim.lnk", "EvleBex Web Kaldir.lnk" })
        {
            var yol = Path.Combine(Ortak.BaslatKlasoru, kisayol);
            try
            {
                // A missing shortcut is skipped silently, and a locked one only warns, so the loop
                // always reaches both names.
                if (File.Exists(yol)) { File.Delete(yol); Ortak.Yaz("Silindi: " + kisayol); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Ortak.Uyari("Kisayol silinemedi (" + kisayol + "): " + e.Message);
            }
        }

        Ortak.Adim("Kayit defteri");
        Sil("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EldaTia", "Programlar listesi girdisi");
        // This key holds the values read at the start of Calistir, so it must be deleted after
        // hedef and veri have been resolved.
        Sil("SOFTWARE\\Progress Bilisim\\EldaTia", "Urun anahtari");

        Ortak.Adim("Dosyalar");
        KlasoruSil(hedef);
        if (s.VeriyiSil)
        {
            // Deleting veri happens only on the explicit option; otherwise its path is printed
            // with the command that removes it.
            KlasoruSil(veri);
            Ortak.Yaz("Kullanici kayitlari da silindi.");
        }
        else
        {
            Ortak.Yaz("Veri klasoru DURUYOR: " + veri);
            Ortak.Yaz("Silmek icin: EldaTia.Kurulum.exe /kaldir /veriyisil");
        }

        Ortak.Adim("Kaldirma tamam");
        if (!s.Sessiz)
        {
            Ortak.Yaz("");
            Ortak.Yaz("RD Web gecidi (Myrtille) bu kurulumla gelmedigi icin");
            Ortak.Yaz("kaldirilmadi; gerekiyorsa IIS uzerinden ayrica kaldirin.");
        }
        // The exit code is 0 even when steps above only warned.
        return 0;
    }

    /// <summary>Kurulumun kayıt defterine yazdığı değer; kayıt yoksa null.</summary>
    static string? KayitliDeger(string ad)
    {
        using var k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Progress Bilisim\\EldaTia");
        return k?.GetValue(ad) as string;
    }

    /// <summary>Olmayan anahtar zaten istenen sonuç; asıl anlatılmasına değer olan durum (izin, dosya kilitli) silinememesi.</summary>
    static void Sil(string yol, string anlat)
    {
        try
        {
            // Because a missing key does not throw, the "Silindi" message is also written for a
            // key that never existed.
            Registry.LocalMachine.DeleteSubKeyTree(yol, throwOnMissingSubKey: false);
            Ortak.Yaz("Silindi: " + anlat);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            Ortak.Uyari($"{anlat} silinemedi: {e.Message}");
        }
    }

    /// <summary>
    /// Servis durmuş olmalı; yine de kilitli dosya kalmış olabilir.
    /// </summary>
    static void KlasoruSil(string klasor)
    {
        if (!Directory.Exists(klasor)) { Ortak.Yaz("Zaten yok: " + klasor); return; }

        try
        {
            // A recursive delete that fails partway may already have removed some files; the
            // warnings below tell the user to finish the job by hand.
            Directory.Delete(klasor, recursive: true);
            Ortak.Yaz("Silindi: " + klasor);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ortak.Uyari("Klasor tamamen silinemedi: " + klasor);
            Ortak.Uyari("Sebep: " + e.Message);
            Ortak.Uyari("Sunucu yeniden baslatildiktan sonra elle silinebilir.");
        }
    }
}
