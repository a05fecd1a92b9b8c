// STAND-IN: the outside servers that EvleBex Web talks to, in one small program that listens on
// 127.0.0.1 only: the outside-address echo, the RD web gateway, the licence server, the trial
// notification receiver, the update server and the certificate authority (ACME) (one file a role). Runs and tests point the
// product's settings at it; nothing here is reached from another address.
//   dotnet Sunucular.dll [--http 18080] [--https 18443] [--klasor /tmp/evlebex-sunucular]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Sunucular;

var http = int.Parse(Deger("--http") ?? "18080");
var https = int.Parse(Deger("--https") ?? "18443");
var klasor = Deger("--klasor") ?? Path.Combine(Path.GetTempPath(), "evlebex-sunucular");
Directory.CreateDirectory(klasor);

var yapici = WebApplication.CreateBuilder();
yapici.Logging.ClearProviders();
yapici.WebHost.ConfigureKestrel(k =>
{
    // https is bound first, so once http answers (what callers wait for) both listen.
    k.Listen(IPAddress.Loopback, https, l => l.UseHttps(KendiSertifikasi()));
    k.Listen(IPAddress.Loopback, http);
});
var app = yapici.Build();
app.UseWebSockets();
AdresRolu.Ekle(app);
GecitRolu.Ekle(app, klasor);
LisansRolu.Ekle(app, klasor);
AcmeRolu.Ekle(app, klasor);
Console.WriteLine($"Sunucular: http://127.0.0.1:{http}  https://127.0.0.1:{https}  klasor: {klasor}");
app.Run();

string? Deger(string ad)
{
    var i = Array.IndexOf(args, ad);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

static X509Certificate2 KendiSertifikasi()
{
    using var rsa = RSA.Create(2048);
    var istek = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    istek.CertificateExtensions.Add(san.Build());
    using var s = istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(s.Export(X509ContentType.Pfx), null);
}
