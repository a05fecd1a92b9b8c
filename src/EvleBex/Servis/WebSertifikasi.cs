/*
 * Supplies the HTTPS certificate for the portal. Bul first tries a certificate in the machine
 * store named by thumbprint in the settings. Next it tries the PFX file in the data folder,
 * keeping it only while it is valid for more than seven more days and lists the configured
 * external address. Otherwise it generates a self-signed certificate, writes it over that file and
 * returns it. Crypto, IO and access errors yield null.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvleBex.Core.Ayar;

namespace EvleBex.Servis;

/// <summary>
/// Portalın HTTPS sertifikası. Kendi imzalı sertifika özel anahtarıyla birlikte
/// veri klasöründe saklanır.
/// <para>
/// Ayarda deponun parmak izi varsa, ilk önce o aranır; yoksa
/// veri klasöründeki <c>web-sertifika.pfx</c> kullanılır, o da yoksa üretilir.
/// Sertifika süresi dolmak üzereyse veya dış adres değiştiyse
/// aynı yerde yeniden üretilir.
/// </para>
/// </summary>
internal static class WebSertifikasi
{
    private const string DosyaAdi = "web-sertifika.pfx";
    private const int Yil = 5;

    public static X509Certificate2? Bul(Ayarlar ayar, Action<string> gunluk)
    {
        // Spaces are removed so a thumbprint pasted as "AB CD" compares as "ABCD".
        var parmakIzi = (ayar.WebSertifika ?? "").Replace(" ", "").Trim();
        if (parmakIzi.Length > 0)
        {
            var depodan = DepodanAl(parmakIzi, gunluk);
            if (depodan != null) return depodan;
            gunluk("Web: ayardaki sertifika bulunamadi, kendi sertifikamiz kullanilacak.");
        }

        var yol = Path.Combine(ayar.VeriKlasoru, DosyaAdi);
        try
        {
            if (File.Exists(yol))
            {
                var sertifika = new X509Certificate2(yol, (string?)null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                // A certificate expiring within the next 7 days, or not covering the external
                // address, is replaced.
                if (sertifika.NotAfter > DateTime.Now.AddDays(7) && Kapsiyor(sertifika, ayar.WebSunucuAdi))
                    return sertifika;
                gunluk(sertifika.NotAfter <= DateTime.Now.AddDays(7)
                    ? "Web: sertifikanin suresi doluyor, yenisi uretiliyor."
                    : "Web: dis adres degismis, sertifika yeniden uretiliyor.");
                // Disposed before Uret overwrites the same file.
                sertifika.Dispose();
            }
            // Reached both when no file exists and when the existing one was rejected.
            return Uret(yol, gunluk, ayar.WebSunucuAdi);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            gunluk("Web: sertifika hazirlanamadi: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Ayardaki parmak izinden yerel makinenin "Kişisel" deposunda arar.</summary>
    private static X509Certificate2? DepodanAl(string parmakIzi, Action<string> gunluk)
    {
        try
        {
            using var depo = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            depo.Open(OpenFlags.ReadOnly);
            foreach (var sertifika in depo.Certificates)
                if (sertifika.Thumbprint.Equals(parmakIzi, StringComparison.OrdinalIgnoreCase))
                {
                    // The first thumbprint match decides: without a private key the search stops
                    // with null and falls back to the file certificate.
                    if (!sertifika.HasPrivateKey)
                    {
                        gunluk("Web: ayardaki sertifikanin ozel anahtari yok.");
                        return null;
                    }
                    return sertifika;
                }
        }
        catch (Exception e) when (e is CryptographicException or System.Security.SecurityException)
        {
            gunluk("Web: sertifika deposu okunamadi: " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Sertifika verilen dış adresi (DNS adı ya da IP) kapsıyor mu? Adres boşsa
    /// her sertifika uygun sayılır.
    /// </summary>
    private static bool Kapsiyor(X509Certificate2 sertifika, string? disAdres)
    {
        var aranan = (disAdres ?? "").Trim();
        if (aranan.Length == 0) return true;
        try
        {
            foreach (var eklenti in sertifika.Extensions)
            {
                if (eklenti is not X509SubjectAlternativeNameExtension san) continue;
                foreach (var dns in san.EnumerateDnsNames())
                    if (dns.Equals(aranan, StringComparison.OrdinalIgnoreCase)) return true;
                foreach (var ip in san.EnumerateIPAddresses())
                    if (ip.ToString().Equals(aranan, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (CryptographicException)
        {
            // An unreadable extension counts as not covering, which leads to regeneration.
            return false;
        }
        return false;
    }

    private static X509Certificate2 Uret(string yol, Action<string> gunluk, string? disAdres = null)
    {
        var konu = Environment.MachineName;
        using var anahtar = RSA.Create(2048);
        var istek = new CertificateRequest("CN=" + konu, anahtar, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marked as not a certificate authority.
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));   // sunucu doğrulaması
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(konu);
        var tam = TamAd();
        // The fully qualified name is added only when it resolves and differs from the machine
        // name.
        if (!string.IsNullOrWhiteSpace(tam) && !tam.Equals(konu, StringComparison.OrdinalIgnoreCase))
            san.AddDnsName(tam);
        san.AddDnsName("localhost");
        var disAd = (disAdres ?? "").Trim();
        // An external address equal to the machine name is skipped because it is already listed. A
        // parsable address becomes an IP entry, and anything else becomes a DNS name.
        if (disAd.Length > 0 && !disAd.Equals(konu, StringComparison.OrdinalIgnoreCase))
        {
            if (IPAddress.TryParse(disAd, out var ipAdres)) san.AddIpAddress(ipAdres);
            else san.AddDnsName(disAd);
        }
        istek.CertificateExtensions.Add(san.Build());

        // Validity starts one day back and lasts Yil (5) years from now.
        using var sertifika = istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(Yil));
        // Exported without a password; the self-signed certificate carries its private key into
        // the PFX.
        var pfx = sertifika.Export(X509ContentType.Pfx);
        File.WriteAllBytes(yol, pfx);
        gunluk($"Web: kendi imzali sertifika uretildi ({konu}, {Yil} yil).");
        // The returned copy is loaded from the same bytes with machine key flags, matching how the
        // file is loaded on later starts.
        return new X509Certificate2(pfx, (string?)null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
    }

    /// <summary>
    /// Makinenin DNS'teki tam adı; çözülemezse boş döner.
    /// </summary>
    private static string TamAd()
    {
        // Any lookup failure gives an empty string, which Uret skips.
        try { return Dns.GetHostEntry(Environment.MachineName).HostName; }
        catch (Exception) { return ""; }
    }
}
