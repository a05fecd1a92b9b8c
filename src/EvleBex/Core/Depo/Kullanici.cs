using System.Text.Json.Serialization;

namespace EvleBex.Core.Depo;

/// <summary>İkinci adımın yöntemi.</summary>
public enum DogrulamaYontemi
{
    /// <summary>Doğrulama uygulamasındaki zamanlı kod.</summary>
    Totp,
}

/// <summary>Bir kullanıcının ikinci adım kaydı.</summary>
public sealed class Kullanici
{
    /// <summary>Sadeleştirilmiş kullanıcı adı; deponun anahtarı.</summary>
    [JsonInclude] public string Ad { get; internal set; } = "";
    [JsonInclude] public DogrulamaYontemi Yontem { get; internal set; }
    /// <summary>Kapalı kayıt ikinci adımı sordurmaz.</summary>
    [JsonInclude] public bool DevreDisi { get; internal set; }
    /// <summary>İlk doğru kodla kurulum tamamlandı mı; değilse kayıt bekliyor.</summary>
    [JsonInclude] public bool Kurulu { get; internal set; }
    [JsonInclude] public DateTimeOffset? SonGiris { get; internal set; }

    /// <summary>Base32 gizli anahtar.</summary>
    [JsonInclude] internal string Gizli { get; set; } = "";
    /// <summary>Kullanılmamış yedek kodların SHA-256 özetleri.</summary>
    [JsonInclude] internal List<string> YedekOzetleri { get; set; } = [];

    /// <summary>Yöntemin listede görünen adı.</summary>
    public static string YontemAdi(DogrulamaYontemi y) => y switch
    {
        DogrulamaYontemi.Totp => "TOTP",
        _ => y.ToString(),
    };
}
