/*
 * Packs the settings and the two-step records into a password-protected backup and reads it back.
 * DisaAktar serialises the chosen parts to JSON, encrypts them with a key derived from the
 * password and a fresh salt, and appends an HMAC over all the preceding bytes. Incele checks the
 * header and that HMAC before decrypting, so a wrong password fails as a mismatch rather than as
 * broken JSON. IceAktar opens the file through Incele and writes back only the parts that were
 * requested and are present.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Depo;

/// <summary>
/// Yedek (.evlebex): ayarlar ve ikinci adım kayıtları, paroladan türetilen anahtarla şifreli
/// (PBKDF2-SHA1 → AES-256-CBC, HMAC-SHA256). Parola olmadan dosya açılamaz.
/// </summary>
public static class Aktarim
{
    /// <summary>Yedeğin tuttuğu parçalar.</summary>
    [Flags]
    public enum Kapsam
    {
        Ayarlar = 1,
        Kullanicilar = 2,
        /// <summary>
        /// Tumu is 3, both bits set; IceAktar narrows it to the parts the file actually holds.
        /// </summary>
        Tumu = Ayarlar | Kullanicilar,
    }

    /// <summary>Açılmış yedeğin içeriği.</summary>
    public sealed class Icerik
    {
        /// <summary>
        /// JsonInclude lets System.Text.Json read and write these members despite their internal
        /// setters, which the backup payload needs for a round trip.
        /// </summary>
        [JsonInclude] public Kapsam Kapsam { get; internal set; }
        [JsonInclude] internal string? AyarMetni { get; set; }
        [JsonInclude] internal List<Kullanici> Kullanicilar { get; set; } = [];
    }

    /// <summary>Geri yüklemenin sonucu.</summary>
    public sealed record Sonuc(int Kullanici);

    /// <summary>
    /// Five-byte header at the start of every backup; Incele rejects files whose first bytes
    /// differ.
    /// </summary>
    private static readonly byte[] Imza = Encoding.ASCII.GetBytes("EVLB\u0001");
    /// <summary>
    /// PBKDF2 iteration count; both directions use it, so changing it makes existing backups derive
    /// different keys and fail the HMAC check.
    /// </summary>
    private const int Tur = 100_000;

    /// <summary>Seçilen parçaları parolayla şifreli yedek baytlarına çevirir.</summary>
    public static byte[] DisaAktar(Ayarlar ayar, KullaniciDeposu depo, string sifre, Kapsam kapsam)
    {
        var icerik = new Icerik
        {
            Kapsam = kapsam,
            AyarMetni = kapsam.HasFlag(Kapsam.Ayarlar) ? JsonSerializer.Serialize(ayar, Ayarlar.Secenekler) : null,
            Kullanicilar = kapsam.HasFlag(Kapsam.Kullanicilar) ? depo.Hepsi().ToList() : [],
        };
        var duz = JsonSerializer.SerializeToUtf8Bytes(icerik);
        var tuz = RandomNumberGenerator.GetBytes(16);
        var (sifreAnahtari, imzaAnahtari) = Anahtarlar(sifre, tuz);
        using var aes = Aes.Create();
        aes.Key = sifreAnahtari;
        aes.GenerateIV();
        using var sifreleyici = aes.CreateEncryptor();
        var sifreli = sifreleyici.TransformFinalBlock(duz, 0, duz.Length);
        // Layout: header (5) + salt (16) + IV (16) + ciphertext, with a 32-byte HMAC of all of
        // this appended below.
        var govde = Imza.Concat(tuz).Concat(aes.IV).Concat(sifreli).ToArray();
        using var hmac = new HMACSHA256(imzaAnahtari);
        return govde.Concat(hmac.ComputeHash(govde)).ToArray();
    }

    /// <summary>Yedeği açar; parola yanlış ya da dosya bozuksa hata fırlatır.</summary>
    public static Icerik Incele(byte[] dosya, string sifre)
    {
        var bas = Imza.Length;
        // 85 bytes minimum: header, salt, IV, one 16-byte AES block (padding always produces at
        // least one) and the HMAC.
        if (dosya.Length < bas + 16 + 16 + 16 + 32 || !dosya.Take(bas).SequenceEqual(Imza))
            throw new InvalidDataException("Bu dosya bir EvleBex Web yedeği değil.");
        var (sifreAnahtari, imzaAnahtari) = Anahtarlar(sifre, dosya.Skip(bas).Take(16).ToArray());
        // Example: a 117-byte file gives a 85-byte body; the ciphertext starts at offset 37 and
        // runs for 48 bytes.
        var govdeBoyu = dosya.Length - 32;
        using (var hmac = new HMACSHA256(imzaAnahtari))
        {
            var beklenen = hmac.ComputeHash(dosya, 0, govdeBoyu);
            if (!beklenen.SequenceEqual(dosya.Skip(govdeBoyu)))
                throw new InvalidDataException("Yedek açılamadı: parola yanlış ya da dosya bozuk.");
        }
        using var aes = Aes.Create();
        aes.Key = sifreAnahtari;
        aes.IV = dosya.Skip(bas + 16).Take(16).ToArray();
        using var cozucu = aes.CreateDecryptor();
        var duz = cozucu.TransformFinalBlock(dosya, bas + 32, govdeBoyu - bas - 32);
        return JsonSerializer.Deserialize<Icerik>(duz)
            ?? throw new InvalidDataException("Yedek açılamadı: içerik boş.");
    }

    /// <summary>
    /// Yedeğin seçilen (ve dosyada bulunan) parçalarını geri yazar: kayıtlar depoya eklenir ya da
    /// aynı adlı kaydın yerine geçer; ayarlar <paramref name="ayarYolu"/> dosyasına yazılır, veri
    /// klasörü bu kurulumunki kalır.
    /// </summary>
    public static Sonuc IceAktar(byte[] dosya, Ayarlar ayar, KullaniciDeposu depo, string sifre, string ayarYolu, Kapsam kapsam)
    {
        var icerik = Incele(dosya, sifre);
        // Keeps only what was both asked for and saved: asking for Tumu (3) from a settings-only
        // backup (1) leaves 1, so users are skipped.
        kapsam &= icerik.Kapsam;
        var sayi = 0;
        if (kapsam.HasFlag(Kapsam.Kullanicilar))
        {
            foreach (var k in icerik.Kullanicilar)
            {
                // Each record is written separately, and a record with the same simplified name
                // replaces the existing one.
                depo.Yaz(k);
                sayi++;
            }
        }
        if (kapsam.HasFlag(Kapsam.Ayarlar) && icerik.AyarMetni is not null)
        {
            var yeni = JsonSerializer.Deserialize<Ayarlar>(icerik.AyarMetni, Ayarlar.Secenekler)!;
            // The restored settings keep this machine's data folder, so the depot path does not
            // move to the source machine's folder.
            yeni.VeriKlasoru = ayar.VeriKlasoru;
            yeni.Yaz(ayarYolu);
        }
        return new Sonuc(sayi);
    }

    private static (byte[] Sifre, byte[] Imza) Anahtarlar(string sifre, byte[] tuz)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(sifre, tuz, Tur);
        // Both calls read from one PBKDF2 output stream: the first 32 bytes become the AES key and
        // the next 32 the HMAC key, so this order must not change.
        return (pbkdf2.GetBytes(32), pbkdf2.GetBytes(32));
    }
}
