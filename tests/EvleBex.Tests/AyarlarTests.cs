using System.Text.Json;
using System.Text.Json.Nodes;
using EvleBex.Core.Ayar;

namespace EvleBex.Tests;

public class AyarlarTests
{
    [Fact]
    public void YazOku_DenetiminOkuduguAnahtarlar_VeBilinmeyenlerKorunur()
    {
        var yol = Path.Combine(Ortam.GeciciKlasor(), "ayarlar.json");
        // The unknown key must survive a read and write unchanged.
        File.WriteAllText(yol, """{ "web_port": 9443, "baska_urunun_ayari": { "a": 1 } }""");

        var ayar = Ayarlar.Oku(yol);
        ayar.WebGecitPortaldan = false;
        ayar.WebMakineler["Ali"] = "PC-ALI";
        ayar.Yaz(yol);

        var json = JsonNode.Parse(File.ReadAllText(yol))!;
        Assert.Equal(9443, json["web_port"]!.GetValue<int>());
        Assert.False(json["web_gecit_portaldan"]!.GetValue<bool>());
        // web_acik is written with its default even though the source file lacked it.
        Assert.True(json["web_acik"]!.GetValue<bool>());
        Assert.Equal("PC-ALI", json["web_makineler"]!["Ali"]!.GetValue<string>());
        Assert.Equal(1, json["baska_urunun_ayari"]!["a"]!.GetValue<int>());
        // Lookup ignores the domain prefix and case: "firma\\ALI" finds the entry stored as "Ali".
        Assert.Equal("PC-ALI", Ayarlar.Oku(yol).MakineBul("firma\\ALI", []));
    }

    [Fact]
    public void Oku_DosyaYoksaVarsayilanlar_BozuksaUyari()
    {
        var yol = Path.Combine(Ortam.GeciciKlasor(), "ayarlar.json");
        var a = Ayarlar.Oku(yol);
        // These are the defaults returned when the file is missing.
        Assert.Equal((8443, true, true, true, "hepsi", "LocalSubnet", 2, "kayitliysa", "otomatik", "/Myrtille/"),
            (a.WebPort, a.WebAcik, a.WebTarayici, a.WebGecitPortaldan, a.WebAdres, a.WebKapsam, a.WebAzamiOturum,
             a.WebIkinciAdim, a.DilKodu, a.WebGecitYol));
        Assert.InRange(a.WebOturumDakika, 5, 1440);
        Assert.NotEmpty(a.Yayinci);

        File.WriteAllText(yol, """{ "web_port": 9443, """);
        // The plain overload throws on broken JSON. The overload with a warning returns defaults
        // plus a warning that names the path.
        Assert.ThrowsAny<JsonException>(() => Ayarlar.Oku(yol));
        Assert.Equal(8443, Ayarlar.Oku(yol, out var uyari).WebPort);
        Assert.Contains(yol, uyari);
    }

    [Fact]
    public void IkinciAdimGerekli_KipeGrubaVeMuafaGore()
    {
        var a = new Ayarlar { MuafHesaplar = ["FIRMA\\yonetici"], WebIkinciAdimKimler = ["Muhasebe", "veli"] };
        // In the default mode, a group listed in WebIkinciAdimKimler alone does not require a
        // second step.
        Assert.False(a.IkinciAdimGerekli("ali", ["Muhasebe"]));
        a.WebIkinciAdim = "secili";
        // In "secili" mode, group names match with or without a domain prefix, and user names
        // match regardless of case.
        Assert.True(a.IkinciAdimGerekli("ali", ["FIRMA\\Muhasebe"]));
        Assert.True(a.IkinciAdimGerekli("FIRMA\\Veli", []));
        Assert.False(a.IkinciAdimGerekli("ayse", ["Satis"]));
        a.WebIkinciAdim = "zorunlu";
        Assert.True(a.IkinciAdimGerekli("ayse", []));
        // Exempt accounts match without the domain prefix and regardless of case, even under
        // "zorunlu".
        Assert.False(a.IkinciAdimGerekli("Yonetici", []));
        a.Devredisi = true;
        // Devredisi overrides every mode.
        Assert.False(a.IkinciAdimGerekli("ayse", []));
    }

    [Fact]
    public void Sadelestir_AlanOnekiVeHarfBuyuklugunuAtar() =>
        Assert.Equal("ahmet", Kurtarma.Sadelestir("FIRMA\\Ahmet"));
}
