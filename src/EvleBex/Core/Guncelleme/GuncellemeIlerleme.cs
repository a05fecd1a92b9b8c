namespace EvleBex.Core.Guncelleme;

/// <summary>Güncellemenin ilerleyişi: aşamanın adı ve yüzdesi (bilinmiyorsa -1).</summary>
public sealed class GuncellemeIlerleme
{
    public GuncellemeIlerleme(string asama, int yuzde)
    {
        Asama = asama;
        Yuzde = yuzde;
    }

    public string Asama { get; }
    public int Yuzde { get; }
}
