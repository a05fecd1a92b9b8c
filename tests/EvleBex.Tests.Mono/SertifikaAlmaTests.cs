using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using EvleBex.Core.Ayar;
using EvleBex.Core.Web;
using EvleBex.Kurulum;
using EvleBex.Yonetim;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace EvleBex.Tests.Mono;

/// <summary>Sertifika sekmesinin ucretsiz sertifikasi: stand-in ACME makami (stubs/Sunucular), http-01 icin 80. port (testler root).</summary>
public class SertifikaAlmaTests
{
    private const string Ad = "portal.ornek.test";

    [Fact]
    public void UcretsizSertifikaAl_MakamdanAlirPortalaYazarYenilemeGoreviniKurarKaldirmaSiler()
    {
        var (ayar, yol) = Ayar(Ad);
        // Al returns the last status line, and on success that line is "Sertifika alındı: "
        // followed by the name.
        Assert.Equal("Sertifika alındı: " + Ad, Al(yol));

        var bilgi = Sertifika.Bak(ayar)!;
        Assert.Equal((Ad, false), (bilgi.Ad, bilgi.KendiImzali));
        // A fresh certificate from the authority runs about 90 days; the range leaves slack for
        // the time the test itself takes.
        Assert.InRange((bilgi.Bitis - DateTime.Now).TotalDays, 89, 90.1);
        // The PFX is saved without a password, so it opens with a null one.
        using (var s = new X509Certificate2(Path.Combine(ayar.VeriKlasoru, "web-sertifika.pfx"), (string?)null))
            Assert.Equal((true, "CN=Sunucular ACME CA"), (s.HasPrivateKey, s.Issuer));
        var gorev = Path.Combine(Ortam.Windows, "gorevler", "EldaTia sertifika yenileme");
        // The renewal task carries the settings path in quotes, so paths with spaces survive.
        Assert.Contains($"--sertifika-yenile --ayar \"{yol}\"", File.ReadAllText(gorev));

        // Removal with this data folder must also delete the renewal task.
        Kaldirma.Calistir(new Secenekler { Sessiz = true, Hedef = Path.Combine(ayar.VeriKlasoru, "program"), Veri = ayar.VeriKlasoru });
        Assert.False(File.Exists(gorev));
    }

    [Fact]
    public void Yenile_MakamSertifikasinin30GundenAzKaldiysaYenilerYoksaDokunmaz()
    {
        var (ayar, yol) = Ayar(Ad);
        var pfx = Path.Combine(ayar.VeriKlasoru, "web-sertifika.pfx");
        // An authority certificate with 60 days left and a self-signed one with 10 days left must
        // both be left byte-for-byte unchanged.
        foreach (var (gun, kendiImzali) in new[] { (60, false), (10, true) })
        {
            var once = Yaz(pfx, gun, kendiImzali);
            Assert.Equal(0, SertifikaSekmesi.Yenile(yol));
            Assert.Equal(once, File.ReadAllBytes(pfx));
        }

        // Only an authority-issued certificate with under 30 days left is renewed.
        Yaz(pfx, 10, kendiImzali: false);
        Assert.Equal(0, SertifikaSekmesi.Yenile(yol));
        using var yeni = new X509Certificate2(pfx, (string?)null);
        Assert.Equal("CN=Sunucular ACME CA", yeni.Issuer);
        Assert.InRange((yeni.NotAfter - DateTime.Now).TotalDays, 89, 90.1);
        Assert.Contains("yeni sertifika alindi", File.ReadAllText(Path.Combine(ayar.VeriKlasoru, "servis.log")));
    }

    [Fact]
    public void UcretsizSertifikaAl_MakamReddederseNedeniniGosterirEskiDosyayiBirakir()
    {
        // The authority refuses an IP address as a name. Its reason must reach the status line and
        // the old file must stay.
        var (ayar, yol) = Ayar("127.0.0.1");
        var pfx = Path.Combine(ayar.VeriKlasoru, "web-sertifika.pfx");
        var once = Yaz(pfx, 60, kendiImzali: false);

        Assert.Equal("Sertifika alınamadı: The CA will not issue for \"127.0.0.1\": only DNS names, not IP addresses.", Al(yol));
        Assert.Equal(once, File.ReadAllBytes(pfx));
    }

    private static (Ayarlar, string) Ayar(string ad)
    {
        var ayar = new Ayarlar { VeriKlasoru = Ortam.GeciciKlasor("acme"), WebSunucuAdi = ad, AcmeAdresi = Sunucu.HttpAdres + "/acme/directory" };
        var yol = Path.Combine(ayar.VeriKlasoru, "ayarlar.json");
        ayar.Yaz(yol);
        return (ayar, yol);
    }

    /// <summary>Sekmenin dugmesine basar; pencere olay dongusunu isletip son durum satirini doner.</summary>
    private static string Al(string yol)
    {
        var satirlar = new List<string>();
        using var sekme = new SertifikaSekmesi(yol, satirlar.Add);
        // Reading Handle forces the window handle to be created before the click, since a control
        // does not create it until shown.
        _ = sekme.Handle;
        YonetimTests.Bul<Button>(sekme).Single(b => b.Text == "Ücretsiz sertifika al").PerformClick();
        // Polls for up to two minutes and pumps messages every 50 ms. Both the success and the
        // failure lines begin with "Sertifika alın".
        for (var bitis = DateTime.UtcNow.AddMinutes(2); !satirlar.Exists(s => s.StartsWith("Sertifika alın")); Thread.Sleep(50))
        {
            // On timeout the failure message lists every status line seen so far.
            Assert.True(DateTime.UtcNow < bitis, string.Join(" | ", satirlar));
            Application.DoEvents();
        }
        return satirlar.Last();
    }

    /// <summary>Kalan gunu verilen sertifikayi (kendinden imzali ya da baska bir makamdan) PFX olarak yazar.</summary>
    private static byte[] Yaz(string pfx, int gun, bool kendiImzali)
    {
        var uretec = new RsaKeyPairGenerator();
        uretec.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var cift = uretec.GenerateKeyPair();
        var g = new X509V3CertificateGenerator();
        // Ticks as the serial keep the serials distinct between successive writes.
        g.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
        // A self-signed certificate has issuer equal to subject. Otherwise the issuer is a CA
        // other than the authority.
        g.SetIssuerDN(new X509Name(kendiImzali ? "CN=" + Ad : "CN=Baska CA"));
        g.SetSubjectDN(new X509Name("CN=" + Ad));
        // Backdated a day so the certificate is already valid when written.
        g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        g.SetNotAfter(DateTime.UtcNow.AddDays(gun));
        g.SetPublicKey(cift.Public);
        var depo = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        depo.SetKeyEntry("p", new AsymmetricKeyEntry(cift.Private), [new X509CertificateEntry(g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", cift.Private)))]);
        // The empty password matches the null password used when the file is opened.
        using (var akis = File.Create(pfx)) depo.Save(akis, [], new SecureRandom());
        return File.ReadAllBytes(pfx);
    }
}
