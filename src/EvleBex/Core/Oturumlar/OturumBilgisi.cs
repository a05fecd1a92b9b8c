namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Sunucudaki bir Windows oturumu: kimliği, sahibi, kopuk olup olmadığı ve zamanları (Windows
/// bilmiyorsa null).
/// </summary>
public sealed record OturumBilgisi(uint Kimlik, string Kullanici, bool Kopuk,
    DateTimeOffset? Giris, DateTimeOffset? KopmaZamani, DateTimeOffset? SonGirdi);
