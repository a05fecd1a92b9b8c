using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EvleBex.Core.Depo;

/// <summary>
/// Bu bilgisayarın yerel hesapları ve grupları (seçim pencereleri için). Etki alanı hesapları
/// burada görünmez; okunamazsa Win32Exception atılır.
/// </summary>
public static class WindowsHesaplari
{
    private const int FILTER_NORMAL_ACCOUNT = 2;
    private const uint MAX_PREFERRED_LENGTH = uint.MaxValue;

    /// <summary>Yerel kullanıcı adları (NetUserEnum, düzey 0).</summary>
    public static IEnumerable<string> Listele() =>
        Adlar(NetUserEnum(null, 0, FILTER_NORMAL_ACCOUNT, out IntPtr tampon, MAX_PREFERRED_LENGTH,
            out int okunan, out _, IntPtr.Zero), tampon, okunan);

    /// <summary>Yerel grup adları (NetLocalGroupEnum, düzey 0).</summary>
    public static IEnumerable<string> Gruplar() =>
        Adlar(NetLocalGroupEnum(null, 0, out IntPtr tampon, MAX_PREFERRED_LENGTH,
            out int okunan, out _, IntPtr.Zero), tampon, okunan);

    /// <summary>
    /// Düzey 0 NetApi dizisindeki adları okur (her kayıt tek bir LPWSTR) ve tamponu bırakır;
    /// durum sıfır değilse Win32Exception atar.
    /// </summary>
    internal static IReadOnlyList<string> Adlar(int durum, IntPtr tampon, int adet)
    {
        try
        {
            if (durum != 0) throw new Win32Exception(durum);
            return Enumerable.Range(0, adet)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(tampon, i * IntPtr.Size))!)
                .ToList();
        }
        finally
        {
            if (tampon != IntPtr.Zero) NetApiBufferFree(tampon);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? sunucu, int duzey, int suzgec, out IntPtr tampon,
        uint azami, out int okunan, out int toplam, IntPtr devam);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupEnum(string? sunucu, int duzey, out IntPtr tampon, uint azami,
        out int okunan, out int toplam, IntPtr devam);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int NetUserGetLocalGroups(string? sunucu, string kullanici, int duzey,
        int bayrak, out IntPtr tampon, uint azami, out int okunan, out int toplam);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr tampon);
}
