/*
 * Finds the certificate the portal serves and reports on it. Bak looks in the machine store by
 * thumbprint first, otherwise loads the pfx in the data folder. Tanit then builds the chain,
 * gathers names through Adlar and packs the result into a Bilgi. Uyari turns a Bilgi into one
 * warning text. Adlar reads the subject alternative name extension by walking its DER bytes with
 * Uzunluk.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Web;

/// <summary>
/// Portalın sunduğu sertifikayı tanıtır. Servisle aynı sırayla bakar: ayarda parmak izi varsa
/// makinenin "Kişisel" deposu, yoksa veri klasöründeki <c>web-sertifika.pfx</c>.
/// </summary>
public static class Sertifika
{
    /// <summary>Sertifikanın adı, nereden geldiği, bitişi ve güvenilirliği.</summary>
    /// <param name="UyusmayanAd">Ayardaki dış ad sertifikada yoksa o ad; uyuşuyorsa null.</param>
    public sealed record Bilgi(string Ad, string Kaynak, DateTime Bitis, bool Guvenilir, bool KendiImzali, string? UyusmayanAd);

    /// <summary>Portalın sertifikası; hiçbiri okunamazsa null.</summary>
    public static Bilgi? Bak(Ayarlar ayar)
    {
        // Spaces are removed so a thumbprint pasted in spaced groups still matches the store
        // lookup.
        var iz = (ayar.WebSertifika ?? "").Replace(" ", "").Trim();
        try
        {
            // A thumbprint that is set but not found in the store falls through to the pfx file
            // instead of returning null.
            if (iz.Length > 0 && Depodan(iz) is { } depodaki)
                using (depodaki) return Tanit(depodaki, "depo " + iz, ayar.WebSunucuAdi);
            var yol = Path.Combine(ayar.VeriKlasoru, "web-sertifika.pfx");
            if (!File.Exists(yol)) return null;
            // The pfx is opened without a password, so a protected file throws
            // CryptographicException and Bak returns null.
            using var dosyadaki = new X509Certificate2(yol, (string?)null, X509KeyStorageFlags.MachineKeySet);
            return Tanit(dosyadaki, yol, ayar.WebSunucuAdi);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Tarayıcının itiraz edeceği ya da yakında edeceği durumlar; sorun yoksa null.</summary>
    public static string? Uyari(Bilgi? bilgi)
    {
        if (bilgi == null)
            return Dil.Al("Portalın sertifikası okunamadı.");
        var sorunlar = new List<string>();
        if (bilgi.KendiImzali)
            sorunlar.Add(Dil.Al("Sertifika kendi imzalı: tarayıcı uyarı verir ve uygulamalar tarayıcıda açılmaz. Sertifika sekmesinden ücretsiz bir sertifika alın."));
        else if (!bilgi.Guvenilir)
            sorunlar.Add(Dil.Al("Sertifika güvenilir değil: tarayıcı uyarı verir ve uygulamalar tarayıcıda açılmaz."));
        // Expired and expiring soon exclude each other; an end date 20 days ahead falls in the
        // 30-day window and gives the "doluyor" message.
        if (bilgi.Bitis <= DateTime.Now)
            sorunlar.Add(Dil.Al("Sertifikanın süresi {0:dd.MM.yyyy} tarihinde doldu.", bilgi.Bitis));
        else if (bilgi.Bitis <= DateTime.Now.AddDays(30))
            sorunlar.Add(Dil.Al("Sertifikanın süresi {0:dd.MM.yyyy} tarihinde doluyor.", bilgi.Bitis));
        if (bilgi.UyusmayanAd != null)
            sorunlar.Add(Dil.Al("Sertifika {0} adını kapsamıyor ({1}); tarayıcı ad uyuşmuyor diye uyarır.", bilgi.UyusmayanAd, bilgi.Ad));
        // Several problems are joined with spaces into a single text.
        return sorunlar.Count == 0 ? null : string.Join(" ", sorunlar);
    }

    private static X509Certificate2? Depodan(string iz)
    {
        try
        {
            using var depo = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            depo.Open(OpenFlags.ReadOnly);
            // validOnly is false, so expired or untrusted certificates are still found and their
            // problems are reported by Uyari.
            var bulunan = depo.Certificates.Find(X509FindType.FindByThumbprint, iz, false);
            return bulunan.Count > 0 ? bulunan[0] : null;
        }
        catch (Exception e) when (e is CryptographicException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private static Bilgi Tanit(X509Certificate2 s, string kaynak, string? disAd)
    {
        bool guvenilir;
        using (var zincir = new X509Chain())
        {
            // Revocation lists are not consulted, so Guvenilir reflects only whether a chain to a
            // trusted root can be built.
            zincir.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            guvenilir = zincir.Build(s);
        }
        var adlar = Adlar(s);
        var aranan = (disAd ?? "").Trim();
        var uyan = aranan.Length == 0 ? null : adlar.FirstOrDefault(a => a.Equals(aranan, StringComparison.OrdinalIgnoreCase));
        // The shown name is the one matching the external name, else the first alternative name,
        // else the subject's simple name.
        var ad = uyan ?? adlar.FirstOrDefault() ?? s.GetNameInfo(X509NameType.SimpleName, false);
        // Equal raw subject and issuer names mark the certificate as self-issued.
        return new Bilgi(ad, kaynak, s.NotAfter, guvenilir,
            s.SubjectName.RawData.SequenceEqual(s.IssuerName.RawData),
            aranan.Length > 0 && uyan == null ? aranan : null);
    }

    /// <summary>Sertifikanın konu alternatif adları (DNS ve IP); yoksa konu adı.</summary>
    private static List<string> Adlar(X509Certificate2 s)
    {
        var adlar = new List<string>();
        var san = s.Extensions["2.5.29.17"];
        if (san != null)
        {
            // SEQUENCE of GeneralName: [2] dNSName (IA5String) and [7] iPAddress (4 or 16 bytes).
            var d = san.RawData;
            var i = 0;
            // Only the outer SEQUENCE header is read here, which moves i onto its first element.
            Uzunluk(d, ref i, out _);
            while (i < d.Length)
            {
                var etiket = d[i];
                var n = Uzunluk(d, ref i, out var bas);
                if (etiket == 0x82) adlar.Add(System.Text.Encoding.ASCII.GetString(d, bas, n));
                else if (etiket == 0x87 && n is 4 or 16) adlar.Add(new System.Net.IPAddress(d.Skip(bas).Take(n).ToArray()).ToString());
                // Jumping past the content skips any other GeneralName kind as well.
                i = bas + n;
            }
        }
        var cn = s.GetNameInfo(X509NameType.SimpleName, false);
        // The subject name is used only when no alternative name was found.
        if (adlar.Count == 0 && !string.IsNullOrEmpty(cn)) adlar.Add(cn);
        return adlar;
    }

    /// <summary>DER öğesinin içeriğinin uzunluğu; <paramref name="bas"/> içeriğin başladığı yer.</summary>
    private static int Uzunluk(byte[] d, ref int i, out int bas)
    {
        int n = d[i + 1], j = i + 2;
        // Long form: for bytes 30 82 01 0A, kac is 2, n becomes 0x010A = 266 and bas is i + 4.
        if (n > 0x80)
        {
            var kac = n & 0x7F;
            n = 0;
            for (var k = 0; k < kac; k++) n = n * 256 + d[j++];
        }
        bas = j;
        i = j;
        return n;
    }
}
