// STAND-IN: the product maker's licence server, trial-notification receiver and update server.
//   POST /api/{urun}/dogrula  licence check: ALWAYS refuses (403, { gecerli: false, mesaj }); no key passes.
//   POST /api/{urun}/deneme   trial notification: each one is one line in <klasor>/deneme-bildirimleri.txt.
//   GET  /guncelleme/{dosya}  update announcement and package: the files in <klasor>/guncelleme/.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sunucular;

/// <summary>Lisans sunucusu (hep reddeder), deneme bildirimi alıcısı ve güncelleme sunucusu.</summary>
internal static class LisansRolu
{
    public static void Ekle(WebApplication app, string klasor)
    {
        app.MapPost("/api/{urun}/dogrula", async (string urun, HttpRequest istek) =>
        {
            var govde = await Oku(istek);
            var anahtar = (string?)govde?["anahtar"] ?? "";
            var mesaj = (string?)govde?["urun"] != urun
                ? $"Bu istek {urun} urunu icin degil."
                : anahtar.Length == 0 ? "Lisans anahtari gonderilmedi."
                : $"Anahtar {anahtar} bu sunucuda kayitli degil (urun {urun}, kurulum {(string?)govde?["kurulum"]}).";
            return Results.Json(new { gecerli = false, mesaj }, statusCode: 403);
        });

        app.MapPost("/api/{urun}/deneme", async (string urun, HttpRequest istek) =>
        {
            var govde = await Oku(istek);
            if (govde is null || (string?)govde["urun"] != urun || string.IsNullOrEmpty((string?)govde["kurulum"]))
                return Results.BadRequest(new { alindi = false });
            lock (typeof(LisansRolu))
                File.AppendAllText(Path.Combine(klasor, "deneme-bildirimleri.txt"), govde.ToJsonString() + "\n");
            return Results.Json(new { alindi = true });
        });

        app.MapGet("/guncelleme/{dosya}", (string dosya) =>
        {
            var yol = Path.GetFullPath(Path.Combine(klasor, "guncelleme", Path.GetFileName(dosya)));
            return File.Exists(yol) ? Results.File(yol, dosya.EndsWith(".json") ? "application/json" : "application/octet-stream") : Results.NotFound();
        });
    }

    private static async Task<JsonObject?> Oku(HttpRequest istek)
    {
        try { return JsonNode.Parse(await new StreamReader(istek.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
