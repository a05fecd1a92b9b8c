namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Yeni açılan TOTP kaydının kullanıcıya bir kez gösterilen bilgileri: QR koduna çevrilen
/// otpauth:// adresi (yayıncı ayarlardaki <c>Yayinci</c>), elle yazmak için dörderli gruplanmış
/// Base32 gizli anahtar ve her biri bir kez geçerli yedek kodlar.
/// </summary>
public sealed record KurulumBilgisi(string Adres, string GizliOkunakli, IReadOnlyList<string> YedekKodlar);
