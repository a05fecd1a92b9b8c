namespace EvleBex.Core.Guncelleme;

/// <summary>Güncellemenin ilerleyişi: aşamanın adı ve yüzdesi (bilinmiyorsa -1).</summary>
public sealed class GuncellemeIlerleme(string asama, int yuzde)
{
    public string Asama { get; } = asama;
    public int Yuzde { get; } = yuzde;
}
