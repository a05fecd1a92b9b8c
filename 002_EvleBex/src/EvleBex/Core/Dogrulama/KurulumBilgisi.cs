namespace EvleBex.Core.Dogrulama;

/// <summary>Yeni açılan TOTP kaydının kullanıcıya bir kez gösterilen bilgileri.</summary>
public sealed class KurulumBilgisi
{
    /// <summary>QR koduna çevrilen otpauth:// adresi; yayıncı ayarlardaki <c>Yayinci</c>.</summary>
    public string Adres { get; }

    /// <summary>Elle yazmak için dörderli gruplanmış Base32 gizli anahtar.</summary>
    public string GizliOkunakli { get; }

    /// <summary>Her biri bir kez geçerli yedek kodlar.</summary>
    public IReadOnlyList<string> YedekKodlar { get; }

    internal KurulumBilgisi(string adres, string gizliOkunakli, IReadOnlyList<string> yedekKodlar)
    {
        Adres = adres;
        GizliOkunakli = gizliOkunakli;
        YedekKodlar = yedekKodlar;
    }
}
