// STAND-IN: a free certificate authority that speaks ACME (RFC 8555), for the console's
// "Ücretsiz sertifika al" and its renewal run. It does the server side of the protocol, no canned
// answers: directory, nonces (each good once), accounts (JWS RS256: jwk for newAccount, kid after),
// orders for one DNS name (an IP address is refused: rejectedIdentifier), authorizations, http-01
// challenges, finalize (a CSR whose names differ from the order: badCSR) and the certificate chain.
// It stands for a CA whose DNS points every name at this machine: http-01 is checked by fetching
// http://127.0.0.1:80/.well-known/acme-challenge/<token> with Host: <name>. Its own CA, made at start,
// signs 90-day certificates; the CA certificate is written to <klasor>/acme-ca.crt to be trusted.
//   GET /acme/directory   HEAD|GET /acme/new-nonce   POST /acme/{new-account|new-order|order|authz|chall|finalize|cert}[/id]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Sunucular;

/// <summary>ACME sertifika makamı: http-01 ile doğrular, kendi kökünden 90 günlük sertifika verir.</summary>
internal static class AcmeRolu
{
    /// <summary>Tek adlık sipariş; yetkisi ve http-01 çağrısı da bunun içinde tutulur.</summary>
    private sealed class Siparis
    {
        public readonly string Hesap;
        public readonly string Ad;
        public readonly string Belirtec = B64(RandomNumberGenerator.GetBytes(32));
        public string Cagri = "pending";
        public JsonObject? Hata;
        public string? Zincir;

        public Siparis(string hesap, string ad)
        {
            Hesap = hesap;
            Ad = ad;
        }

        public string Durum => Zincir != null ? "valid" : Cagri == "valid" ? "ready" : Cagri;
    }

    public static void Ekle(WebApplication app, string klasor)
    {
        // A new root key is made at each start, unlike a real CA's lasting root, so certificates
        // issued before a restart no longer chain to the acme-ca.crt written here.
        var ca = KokYap();
        File.WriteAllText(Path.Combine(klasor, "acme-ca.crt"), ca.ExportCertificatePem() + "\n");
        // Nonces, accounts and orders live only in memory, so after a restart a client's old kid
        // gets accountDoesNotExist and its old order URLs give 404, where a real CA keeps its
        // accounts and orders.
        var nonceler = new ConcurrentDictionary<string, bool>();
        var hesaplar = new ConcurrentDictionary<string, string>();   // account URL -> its JWK (RFC 7638 form)
        var siparisler = new ConcurrentDictionary<string, Siparis>();

        string Kok(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/acme/";
        void Nonce(HttpContext c)
        {
            var n = B64(RandomNumberGenerator.GetBytes(16));
            nonceler[n] = true;
            c.Response.Headers["Replay-Nonce"] = n;
            c.Response.Headers.CacheControl = "no-store";
        }

        app.MapGet("/acme/directory", (HttpContext c) => Results.Json(new
        {
            newNonce = Kok(c) + "new-nonce", newAccount = Kok(c) + "new-account", newOrder = Kok(c) + "new-order",
        }));
        app.MapMethods("/acme/new-nonce", ["HEAD", "GET"], (HttpContext c) =>
        {
            Nonce(c);
            return c.Request.Method == "HEAD" ? Results.Ok() : Results.NoContent();
        });

        app.MapPost("/acme/{islem}/{id?}", async (HttpContext c, string islem, string? id) =>
        {
            Nonce(c);
            // The JWS (RFC 8555 §6.2): flattened JSON, RS256, a nonce issued here and not used yet,
            // the request's own URL, and jwk for newAccount or kid (an account of this CA) after.
            JsonNode jws, ust;
            try
            {
                jws = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!;
                ust = JsonNode.Parse(B64Coz((string)jws["protected"]!))!;
            }
            catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                return Sorun("malformed", "The request is not a flattened JWS.");
            }
            // ACME servers must also implement ES256, but this one answers badSignatureAlgorithm
            // to every alg other than RS256, ES256 included.
            if ((string?)ust["alg"] != "RS256")
                return Sorun("badSignatureAlgorithm", "Only RS256 is accepted.");
            if (!nonceler.TryRemove((string?)ust["nonce"] ?? "", out _))
                return Sorun("badNonce", "The nonce is unknown or was already used.");
            if ((string?)ust["url"] != Kok(c) + islem + (id is null ? "" : "/" + id))
                return Sorun("unauthorized", "The JWS url is not the URL of this request.", 401);
            string hesap, jwk;
            if (islem == "new-account")
            {
                if (ust["jwk"] is not JsonObject j || (string?)j["kty"] != "RSA")
                    return Sorun("malformed", "newAccount needs an RSA jwk and no kid.");
                jwk = $"{{\"e\":\"{(string?)j["e"]}\",\"kty\":\"RSA\",\"n\":\"{(string?)j["n"]}\"}}";
                hesap = Kok(c) + "acct/" + B64(SHA256.HashData(Encoding.UTF8.GetBytes(jwk)));
            }
            else if (!hesaplar.TryGetValue(hesap = (string?)ust["kid"] ?? "", out jwk!))
                return Sorun("accountDoesNotExist", "The kid names no account of this CA.");
            var anahtar = JsonNode.Parse(jwk)!;
            using var rsa = RSA.Create(new RSAParameters { Exponent = B64Coz((string)anahtar["e"]!), Modulus = B64Coz((string)anahtar["n"]!) });
            var yukB64 = (string?)jws["payload"] ?? "";
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes((string)jws["protected"]! + "." + yukB64), B64Coz((string?)jws["signature"] ?? ""),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Sorun("malformed", "The JWS signature does not verify.");
            var yuk = yukB64.Length == 0 ? null : JsonNode.Parse(B64Coz(yukB64));

            if (islem == "new-account")
            {
                c.Response.Headers.Location = hesap;
                // The payload is not read, so fields such as onlyReturnExisting or
                // termsOfServiceAgreed change nothing: a real ACME server answers
                // onlyReturnExisting for an unknown key with accountDoesNotExist, while this one
                // creates the account and always reports it valid.
                return Results.Json(new { status = "valid" }, statusCode: hesaplar.TryAdd(hesap, jwk) ? 201 : 200);
            }
            if (islem == "new-order")
            {
                var adlar = yuk?["identifiers"]?.AsArray() ?? [];
                // A real ACME server takes several identifiers in one order, while this one
                // refuses any count but exactly one.
                if (adlar.Count != 1)
                    return Sorun("malformed", "This CA takes one identifier an order.");
                var ad = (string?)adlar[0]!["value"] ?? "";
                if ((string?)adlar[0]!["type"] != "dns" || IPAddress.TryParse(ad, out _) || Uri.CheckHostName(ad) != UriHostNameType.Dns)
                    return Sorun("rejectedIdentifier", $"The CA will not issue for \"{ad}\": only DNS names, not IP addresses.");
                var yeniId = B64(RandomNumberGenerator.GetBytes(12));
                siparisler[yeniId] = new Siparis(hesap, ad.ToLowerInvariant());
                c.Response.Headers.Location = Kok(c) + "order/" + yeniId;
                return Results.Json(SiparisJson(Kok(c), yeniId, siparisler[yeniId]), statusCode: 201);
            }

            // The authorization and the challenge share their order's id, so each order has to be
            // validated afresh, where a real ACME server may reuse a still valid authorization for
            // the same account and name.
            if (!siparisler.TryGetValue(id ?? "", out var s) || s.Hesap != hesap)
                return Sorun("malformed", $"No {islem} {id} for this account.", 404);
            switch (islem)
            {
                case "order":
                    return Results.Json(SiparisJson(Kok(c), id!, s));
                case "authz":
                    return Results.Json(YetkiJson(Kok(c), id!, s));
                case "chall":
                    // Validation runs inside this request, and the reply already says valid or
                    // invalid, where a real ACME server answers at once and validates afterwards
                    // while the client polls.
                    if (s.Cagri == "pending") await Dogrula(s, s.Belirtec + "." + B64(SHA256.HashData(Encoding.UTF8.GetBytes(jwk))));
                    c.Response.Headers.Link = $"<{Kok(c)}authz/{id}>;rel=\"up\"";
                    return Results.Json(CagriJson(Kok(c), id!, s));
                case "finalize":
                    if (s.Durum != "ready")
                        return Sorun("orderNotReady", $"The order is {s.Durum}, not ready.", 403);
                    CertificateRequest istek;
                    try
                    {
                        istek = CertificateRequest.LoadSigningRequest(B64Coz((string?)yuk?["csr"] ?? ""), HashAlgorithmName.SHA256,
                            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
                    }
                    catch (Exception e) when (e is CryptographicException or FormatException)
                    {
                        return Sorun("badCSR", "The CSR cannot be read or its signature does not verify.");
                    }
                    // The names of a CSR: its common name and every SAN entry (RFC 8555 §7.4).
                    var sanlar = istek.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().ToList();
                    var csrAdlari = sanlar.SelectMany(e => e.EnumerateDnsNames())
                        .Concat(sanlar.SelectMany(e => e.EnumerateIPAddresses()).Select(a => a.ToString()))
                        .Concat(istek.SubjectName.EnumerateRelativeDistinguishedNames().Where(r => r.GetSingleElementType().Value == "2.5.4.3").Select(r => r.GetSingleElementValue() ?? ""))
                        .Select(a => a.ToLowerInvariant()).Distinct().ToList();
                    if (csrAdlari.Count != 1 || csrAdlari[0] != s.Ad)
                        return Sorun("badCSR", $"The CSR names ({string.Join(", ", csrAdlari)}) differ from the order's ({s.Ad}).");
                    s.Zincir = Ver(ca, s.Ad, istek.PublicKey) + ca.ExportCertificatePem() + "\n";
                    return Results.Json(SiparisJson(Kok(c), id!, s));
                case "cert":
                    return s.Zincir is null ? Sorun("malformed", "The order has no certificate yet.", 404)
                        : Results.Text(s.Zincir, "application/pem-certificate-chain");
                default:
                    return Sorun("malformed", $"Unknown resource {islem}.", 404);
            }
        });
    }

    /// <summary>http-01: anahtar yetkisini 127.0.0.1:80'den, Host başlığında sipariş edilen adla okur.</summary>
    private static async Task Dogrula(Siparis s, string beklenen)
    {
        var adres = $"http://{s.Ad}/.well-known/acme-challenge/{s.Belirtec}";
        using var istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var istek = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:80/.well-known/acme-challenge/{s.Belirtec}");
        istek.Headers.Host = s.Ad;
        try
        {
            using var yanit = await istemci.SendAsync(istek);
            var govde = (await yanit.Content.ReadAsStringAsync()).Trim();
            if (yanit.IsSuccessStatusCode && govde == beklenen) { s.Cagri = "valid"; return; }
            s.Hata = Hata("incorrectResponse", $"{adres} answered {(int)yanit.StatusCode} \"{govde}\", not the key authorization.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            s.Hata = Hata("connection", $"{adres} could not be fetched: {e.Message}");
        }
        s.Cagri = "invalid";
    }

    /// <summary>CSR'deki açık anahtara, kökün imzasıyla 90 günlük sunucu sertifikası (PEM).</summary>
    private static string Ver(X509Certificate2 ca, string ad, PublicKey anahtar)
    {
        var istek = new CertificateRequest(new X500DistinguishedName("CN=" + ad), anahtar, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(ad);
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var simdi = DateTimeOffset.UtcNow;
        using var s = istek.Create(ca, simdi.AddMinutes(-5), simdi.AddDays(90), RandomNumberGenerator.GetBytes(16));
        return s.ExportCertificatePem() + "\n";
    }

    private static X509Certificate2 KokYap()
    {
        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest("CN=Sunucular ACME CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        return istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }

    private static JsonObject SiparisJson(string kok, string id, Siparis s)
    {
        var j = new JsonObject
        {
            ["status"] = s.Durum,
            ["identifiers"] = new JsonArray(new JsonObject { ["type"] = "dns", ["value"] = s.Ad }),
            ["authorizations"] = new JsonArray(kok + "authz/" + id),
            ["finalize"] = kok + "finalize/" + id,
        };
        if (s.Zincir != null) j["certificate"] = kok + "cert/" + id;
        if (s.Hata != null) j["error"] = s.Hata.DeepClone();
        return j;
    }

    private static JsonObject YetkiJson(string kok, string id, Siparis s) => new()
    {
        ["status"] = s.Cagri is "valid" or "invalid" ? s.Cagri : "pending",
        ["identifier"] = new JsonObject { ["type"] = "dns", ["value"] = s.Ad },
        ["challenges"] = new JsonArray(CagriJson(kok, id, s)),
    };

    private static JsonObject CagriJson(string kok, string id, Siparis s)
    {
        var j = new JsonObject { ["type"] = "http-01", ["url"] = kok + "chall/" + id, ["token"] = s.Belirtec, ["status"] = s.Cagri };
        if (s.Hata != null) j["error"] = s.Hata.DeepClone();
        return j;
    }

    private static JsonObject Hata(string tur, string detay) =>
        new() { ["type"] = "urn:ietf:params:acme:error:" + tur, ["detail"] = detay };

    /// <summary>RFC 8555 §6.7 sorun belgesi.</summary>
    private static IResult Sorun(string tur, string detay, int kod = 400)
    {
        var j = Hata(tur, detay);
        j["status"] = kod;
        return Results.Text(j.ToJsonString(), "application/problem+json", Encoding.UTF8, kod);
    }

    private static string B64(byte[] veri) => Convert.ToBase64String(veri).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] B64Coz(string metin)
    {
        var s = metin.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
