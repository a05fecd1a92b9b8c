using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvleBex.Core.Ayar;
using EvleBex.Core.Web;

#pragma warning disable CS0436 // EvleBex.Core's polyfill copy is visible too; the test assembly's own (ModuleInitializer.cs) is used.

namespace EvleBex.Tests;

/// <summary>
/// Yalniz bu test surecinin guvendigi test koku.
///
/// Before any test runs, .NET's per-user store folder is pointed at a temporary HOME (it is read
/// once and cached) and the CA is added to that CurrentUser\Root store; HOME is restored at once.
/// The machine's trust is never changed.
/// </summary>
internal static class TestKoku
{
    public static X509Certificate2 Ca { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Kur()
    {
        // Kept so the finally block puts the caller's HOME back even if setup throws.
        var home = Environment.GetEnvironmentVariable("HOME");
        try
        {
            // Must be set before the first X509Store is opened, because the per-user store path is
            // read once and then cached.
            Environment.SetEnvironmentVariable("HOME", Ortam.GeciciKlasor("test-koku"));
            using var rsa = RSA.Create(2048);
            var istek = new CertificateRequest("CN=EvleBex Test CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a critical CA with no path-length limit, so it can sign the
            // leaf certificates used below.
            istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            istek.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            // Valid from one day back, so it is already valid the moment the tests start.
            Ca = istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
            using var kok = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            kok.Open(OpenFlags.ReadWrite);
            // Only the public certificate, rebuilt from its raw bytes, goes into the store; the
            // private key stays in Ca.
            kok.Add(X509CertificateLoader.LoadCertificate(Ca.RawData));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }
}

public class SertifikaTests
{
    [Fact]
    public void Bak_KendiImzaliDosya_GuvenilmezVeUyarir()
    {
        var ayar = Ayar("disari.firma.com");
        using var rsa = RSA.Create(2048);
        // Self-signed and valid for only 10 days, so the warning must say both that and "doluyor".
        using var s = Istek("portal.yerel", rsa).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(10));
        File.WriteAllBytes(Path.Combine(ayar.VeriKlasoru, "web-sertifika.pfx"), s.Export(X509ContentType.Pfx));

        var bilgi = Sertifika.Bak(ayar)!;
        Assert.Equal("portal.yerel", bilgi.Ad);
        Assert.EndsWith("web-sertifika.pfx", bilgi.Kaynak);
        Assert.True(bilgi.KendiImzali);
        Assert.False(bilgi.Guvenilir);
        var uyari = Sertifika.Uyari(bilgi)!;
        Assert.Contains("kendi imzalı", uyari);
        Assert.Contains("doluyor", uyari);
        // The external name differs from the certificate's name, so the warning mentions it.
        Assert.Contains("disari.firma.com", uyari);
    }

    [Fact]
    public void Bak_GuvenilenKoktenVerilmis_UyariYok()
    {
        // Upper case here against a lowercase certificate name, with no warning expected, so names
        // compare without case.
        var ayar = Ayar("PORTAL.firma.com");
        ayar.WebSertifika = "00 11 22";   // not in the machine store: the data folder's file is used
        KoktenVerilmis(ayar.VeriKlasoru, "portal.firma.com");

        var bilgi = Sertifika.Bak(ayar)!;
        Assert.Equal("portal.firma.com", bilgi.Ad);
        Assert.True(bilgi.Guvenilir);
        Assert.False(bilgi.KendiImzali);
        Assert.Null(Sertifika.Uyari(bilgi));
        // Having no certificate at all also gives a warning.
        Assert.NotNull(Sertifika.Uyari(null));
    }

    [Fact]
    public void Logo_GomuluAdres_VeSorunlar()
    {
        var klasor = Ortam.GeciciKlasor();
        var png = Path.Combine(klasor, "logo.png");
        // Nine bytes encode to 12 base64 characters, the exact string checked below.
        File.WriteAllBytes(png, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0]);
        var svg = Path.Combine(klasor, "logo.svg");
        File.WriteAllText(svg, "<?xml version=\"1.0\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
        var metin = Path.Combine(klasor, "logo.jpg");
        // The name ends in .jpg but the content is text, so the content is checked, not the
        // extension.
        File.WriteAllText(metin, "resim degil");
        var buyuk = Path.Combine(klasor, "buyuk.png");
        // One byte over 512 KB, just past the size limit.
        File.WriteAllBytes(buyuk, new byte[512 * 1024 + 1]);

        Assert.Equal("data:image/png;base64,iVBORw0KGgoA", Marka.Logo(new Ayarlar { WebLogo = png }));
        Assert.StartsWith("data:image/svg+xml;base64,", Marka.Logo(new Ayarlar { WebLogo = svg }));
        Assert.Null(Marka.Logo(new Ayarlar()));
        Assert.Null(Marka.Logo(new Ayarlar { WebLogo = metin }));
        Assert.Contains("PNG", Marka.Sorun(metin));
        Assert.Contains("512 KB", Marka.Sorun(buyuk));
        Assert.Contains("bulunamadı", Marka.Sorun(Path.Combine(klasor, "yok.png")));
    }

    /// <summary>Test kokunden verilmis sertifikayi anahtariyla veri klasorune yazar (web-sertifika.pfx).</summary>
    internal static void KoktenVerilmis(string veri, string ad)
    {
        using var rsa = RSA.Create(2048);
        // Issued by the test CA, which this process trusts, for one year, with a fixed serial
        // number.
        using var s = Istek(ad, rsa).Create(TestKoku.Ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), [1, 2, 3, 4]);
        // The certificate returned by Create carries no private key. It is joined to the key so
        // the portal can serve TLS from the pfx.
        File.WriteAllBytes(Path.Combine(veri, "web-sertifika.pfx"), s.CopyWithPrivateKey(rsa).Export(X509ContentType.Pfx));
    }

    private static Ayarlar Ayar(string disAd) => new() { VeriKlasoru = Ortam.GeciciKlasor(), WebSunucuAdi = disAd };

    private static CertificateRequest Istek(string ad, RSA rsa)
    {
        var istek = new CertificateRequest("CN=" + ad, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(ad);
        // The loopback address is included so the certificate also fits requests made to
        // 127.0.0.1.
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return istek;
    }
}
