namespace EvleBex.Kurulum;

/// <summary>Kurulumun, kaldırmanın ve denetimin seçenekleri (sihirbazdan ya da komut satırından).</summary>
internal sealed class Secenekler
{
    public string Hedef { get; set; } = Ortak.VarsayilanHedef;
    public string Veri { get; set; } = Ortak.VarsayilanVeri;
    /// <summary>0 ise kurulu değer kalır; yeni kurulumda 8443.</summary>
    public int Port { get; set; }
    /// <summary>Boşsa kurulum dış adresi kendisi bulur.</summary>
    public string SunucuAdi { get; set; } = "";
    /// <summary>"any" ya da "LocalSubnet"; boşsa kurulu değer kalır, yeni kurulumda "any".</summary>
    public string Kapsam { get; set; } = "";
    /// <summary>Boşsa 14 günlük deneme.</summary>
    public string LisansAnahtari { get; set; } = "";
    public bool Sessiz { get; set; }
    public bool VeriyiSil { get; set; }

    /// <summary>
    /// Komut satırını okur. <paramref name="kip"/>: "kur", "kaldir" ya da "denetim";
    /// <paramref name="hata"/> tanınmayan ya da bozuk bir argümanı anlatır.
    /// </summary>
    public static Secenekler Ayir(string[] args, out string kip, out string? hata)
    {
        var s = new Secenekler();
        kip = "kur";
        hata = null;
        foreach (var arg in args)
        {
            var ayrac = arg.IndexOf(':');
            var ad = (ayrac < 0 ? arg : arg[..ayrac]).TrimStart('/', '-').ToLowerInvariant();
            var deger = ayrac < 0 ? null : arg[(ayrac + 1)..];
            switch (ad)
            {
                case "kaldir" or "denetim" when deger is null: kip = ad; break;
                case "veriyisil" when deger is null: s.VeriyiSil = true; break;
                case "sessiz" when deger is null: s.Sessiz = true; break;
                case "hedef" when deger is { Length: > 0 }: s.Hedef = deger; break;
                case "veri" when deger is { Length: > 0 }: s.Veri = deger; break;
                case "ad" when deger is not null: s.SunucuAdi = deger.Trim(); break;
                case "anahtar" when deger is not null: s.LisansAnahtari = deger; break;
                case "port" when int.TryParse(deger, out var port) && port is > 0 and < 65536: s.Port = port; break;
                case "kapsam" when deger is { Length: > 0 }: s.Kapsam = deger; break;
                default: hata ??= "Taninmayan ya da eksik arguman: " + arg; break;
            }
        }
        if (s.VeriyiSil && kip != "kaldir") hata ??= "/veriyisil yalnizca /kaldir ile kullanilir.";
        return s;
    }
}
