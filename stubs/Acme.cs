// STAND-IN: an ACME client library (RFC 8555), which the console needs for "Ücretsiz sertifika al" and
// the renewal run. The registry serves no ACME client package, so this small one does the protocol
// itself, with only what the console calls: directory, nonce, account (JWS RS256, a new RSA 2048
// account key per order), order, http-01 served on port 80 for the order's duration, finalize with
// a CSR for a new RSA 2048 key, certificate download. BouncyCastle makes the CSR and the PFX: Mono
// has no CertificateRequest and throws on joining a key to a certificate.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EvleBex.Core;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace EvleBex.Yonetim;

/// <summary>ACME sertifika makamından bir alan adına http-01 doğrulamasıyla sertifika alır.</summary>
internal sealed class AcmeIstemci
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly RSACryptoServiceProvider _anahtar = new(2048);
    private readonly string _jwk;
    private string? _nonce;
    private string? _hesap;

    private AcmeIstemci()
    {
        var p = _anahtar.ExportParameters(false);
        // RFC 7638: the members in this order and no white space; its SHA-256 is the thumbprint.
        _jwk = $"{{\"e\":\"{B64(p.Exponent)}\",\"kty\":\"RSA\",\"n\":\"{B64(p.Modulus)}\"}}";
    }

    /// <summary>
    /// Alan adı için yeni anahtarlı sertifikayı zinciriyle parolasız PFX olarak döner. Makam reddederse
    /// makamın kendi açıklamasıyla (ACME sorununun <c>detail</c> alanı) InvalidOperationException.
    /// </summary>
    public static async Task<byte[]> SertifikaAl(string dizinAdresi, string ad, Action<string> ilerleme)
    {
        var istemci = new AcmeIstemci();
        using var hesapAnahtari = istemci._anahtar;
        ilerleme(Dil.Al("Sertifika makamına bağlanılıyor…"));
        var dizin = JsonNode.Parse(await Http.GetStringAsync(dizinAdresi))!;
        using (var yanit = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, (string)dizin["newNonce"]!)))
            istemci._nonce = Nonce(yanit);
        istemci._hesap = (await istemci.Gonder((string)dizin["newAccount"]!, new JsonObject { ["termsOfServiceAgreed"] = true })).Konum;
        var siparis = await istemci.Gonder((string)dizin["newOrder"]!,
            new JsonObject { ["identifiers"] = new JsonArray(new JsonObject { ["type"] = "dns", ["value"] = ad }) });
        var siparisAdresi = siparis.Konum!;

        ilerleme(Dil.Al("Alan adı doğrulanıyor…"));
        var yetkiAdresi = (string)JsonNode.Parse(siparis.Metin)!["authorizations"]![0]!;
        var cagri = JsonNode.Parse((await istemci.Gonder(yetkiAdresi, null)).Metin)!["challenges"]!.AsArray()
            .First(c => (string?)c!["type"] == "http-01")!;
        var belirtec = (string)cagri["token"]!;
        var yetki = belirtec + "." + B64(Sha256(istemci._jwk));
        using (var dinleyici = new HttpListener())
        {
            dinleyici.Prefixes.Add("http://+:80/.well-known/acme-challenge/");
            dinleyici.Start();
            _ = Task.Run(async () =>
            {
                // Serves the key authorization until the listener is closed (GetContextAsync throws then).
                try
                {
                    while (true)
                    {
                        var c = await dinleyici.GetContextAsync();
                        var govde = Encoding.ASCII.GetBytes(c.Request.Url.AbsolutePath.EndsWith("/" + belirtec) ? yetki : "");
                        c.Response.StatusCode = govde.Length > 0 ? 200 : 404;
                        c.Response.OutputStream.Write(govde, 0, govde.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            await istemci.Gonder((string)cagri["url"]!, new JsonObject());
            var durum = await istemci.Bekle(yetkiAdresi);
            if (durum["status"]?.ToString() != "valid")
                throw new InvalidOperationException(durum["challenges"]!.AsArray().Select(c => (string?)c!["error"]?["detail"]).FirstOrDefault(d => d != null)
                    ?? Dil.Al("Alan adı doğrulanamadı."));
        }

        ilerleme(Dil.Al("Sertifika indiriliyor…"));
        var uretec = new RsaKeyPairGenerator();
        uretec.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var cift = uretec.GenerateKeyPair();
        var eklentiler = new X509ExtensionsGenerator();
        eklentiler.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, ad)));
        var istek = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=" + ad), cift.Public,
            new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(eklentiler.Generate()))), cift.Private);
        await istemci.Gonder((string)JsonNode.Parse(siparis.Metin)!["finalize"]!, new JsonObject { ["csr"] = B64(istek.GetEncoded()) });
        var son = await istemci.Bekle(siparisAdresi);
        if (son["status"]?.ToString() != "valid")
            throw new InvalidOperationException((string?)son["error"]?["detail"] ?? Dil.Al("Sertifika verilmedi."));
        var pem = (await istemci.Gonder((string)son["certificate"]!, null)).Metin;

        var depo = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        var zincir = new X509CertificateParser().ReadCertificates(Encoding.ASCII.GetBytes(pem)).Select(s => new X509CertificateEntry(s)).ToArray();
        depo.SetKeyEntry(ad, new AsymmetricKeyEntry(cift.Private), zincir);
        using var akis = new MemoryStream();
        depo.Save(akis, [], new SecureRandom());
        return akis.ToArray();
    }

    /// <summary>Yetki ya da sipariş bekleme/işlenme durumundan çıkana kadar (en çok bir dakika) sorar.</summary>
    private async Task<JsonNode> Bekle(string adres)
    {
        for (var i = 0; ; i++)
        {
            var nesne = JsonNode.Parse((await Gonder(adres, null)).Metin)!;
            if (nesne["status"]?.ToString() is not ("pending" or "processing") || i == 60) return nesne;
            await Task.Delay(1000);
        }
    }

    /// <summary>İmzalı POST (RFC 8555 §6.2); yük null ise POST-as-GET. Hata yanıtı makamın açıklamasıyla fırlatılır.</summary>
    private async Task<(string Metin, string? Konum)> Gonder(string adres, JsonNode? yuk)
    {
        var ust = new JsonObject { ["alg"] = "RS256", ["nonce"] = _nonce, ["url"] = adres };
        if (_hesap is null) ust["jwk"] = JsonNode.Parse(_jwk);
        else ust["kid"] = _hesap;
        var korunan = B64(Encoding.UTF8.GetBytes(ust.ToJsonString()));
        var icerik = yuk is null ? "" : B64(Encoding.UTF8.GetBytes(yuk.ToJsonString()));
        var imza = B64(_anahtar.SignData(Encoding.ASCII.GetBytes(korunan + "." + icerik), "SHA256"));
        var govde = new StringContent(new JsonObject { ["protected"] = korunan, ["payload"] = icerik, ["signature"] = imza }.ToJsonString());
        govde.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
        using var yanit = await Http.PostAsync(adres, govde);
        _nonce = Nonce(yanit);
        var metin = await yanit.Content.ReadAsStringAsync();
        if (!yanit.IsSuccessStatusCode)
        {
            string? detay = null;
            try { detay = (string?)JsonNode.Parse(metin)?["detail"]; }
            catch (Exception) { }
            throw new InvalidOperationException(detay ?? $"{(int)yanit.StatusCode} {metin}");
        }
        return (metin, yanit.Headers.Location?.ToString());
    }

    private static string? Nonce(HttpResponseMessage yanit) =>
        yanit.Headers.TryGetValues("Replay-Nonce", out var n) ? n.First() : null;

    private static byte[] Sha256(string metin)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(metin));
    }

    private static string B64(byte[] veri) => Convert.ToBase64String(veri).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
