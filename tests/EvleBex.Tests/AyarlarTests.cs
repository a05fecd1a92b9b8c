using System.Text.Json.Nodes;
using EvleBex.Core.Ayar;

namespace EvleBex.Tests;

public class AyarlarTests
{
    [Fact]
    public void YazOku_DenetiminOkuduguAnahtarlar_VeBilinmeyenlerKorunur()
    {
        var yol = Path.Combine(Ortam.GeciciKlasor(), "ayarlar.json");
        File.WriteAllText(yol, """{ "web_port": 9443, "baska_urunun_ayari": { "a": 1 } }""");

        var ayar = Ayarlar.Oku(yol);
        ayar.WebGecitPortaldan = false;
        ayar.WebMakineler["Ali"] = "PC-ALI";
        ayar.Yaz(yol);

        var json = JsonNode.Parse(File.ReadAllText(yol))!;
        Assert.Equal(9443, json["web_port"]!.GetValue<int>());
        Assert.False(json["web_gecit_portaldan"]!.GetValue<bool>());
        Assert.True(json["web_acik"]!.GetValue<bool>());
        Assert.Equal("PC-ALI", json["web_makineler"]!["Ali"]!.GetValue<string>());
        Assert.Equal(1, json["baska_urunun_ayari"]!["a"]!.GetValue<int>());
        Assert.Equal("PC-ALI", Ayarlar.Oku(yol).MakineBul("firma\\ALI", []));
    }
}
