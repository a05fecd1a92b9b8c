using System.Runtime.InteropServices;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Dogrulama;

/// <summary>Windows kullanıcı adı ve parolasını Windows'a sorar; tutarsa kişinin gruplarını da verir.</summary>
public static class WindowsGiris
{
    private const int LOGON32_LOGON_NETWORK = 3;
    private const int LOGON32_PROVIDER_DEFAULT = 0;
    private const int LG_INCLUDE_INDIRECT = 1;

    /// <summary>Girişin sonucu; gruplar yalnız başarılı girişte dolu gelir.</summary>
    public sealed record Sonuc(bool Basarili, IReadOnlyList<string> Gruplar);

    /// <summary>
    /// Ağ oturumu açarak parolayı doğrular. "FIRMA\ali" biçiminde önek etki alanı olarak gider;
    /// önek yoksa yerel hesaplara bakılır ("ali@firma.local" biçimi olduğu gibi gider).
    /// </summary>
    public static Sonuc Dogrula(string ad, string parola)
    {
        int i = ad.IndexOf('\\');
        string? alan = i >= 0 ? ad.Substring(0, i) : ad.Contains("@") ? null : ".";
        string kisi = ad.Substring(i + 1);
        if (!LogonUserW(kisi, alan, parola, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out IntPtr belirtec))
            return new Sonuc(false, []);
        CloseHandle(belirtec);

        // The logon stands even when the groups cannot be read; group rules then match no one.
        try
        {
            return new Sonuc(true, WindowsHesaplari.Adlar(
                WindowsHesaplari.NetUserGetLocalGroups(null, i >= 0 ? ad : kisi, 0, LG_INCLUDE_INDIRECT,
                    out IntPtr tampon, uint.MaxValue, out int okunan, out _), tampon, okunan));
        }
        catch (Exception)
        {
            return new Sonuc(true, []);
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUserW(string kullanici, string? alan, string parola, int tur,
        int saglayici, out IntPtr belirtec);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr tutamac);
}
