/*
 * Wraps the Remote Desktop Services (wtsapi32) calls for the local server. Listele enumerates
 * sessions and keeps only active or disconnected ones. For each kept session, Sor fetches the user
 * name and the WTSINFOW block, and Zaman converts the block's FILETIME values. Every buffer
 * Windows hands back is released with WTSFreeMemory, and Kapat logs a session off by id.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EvleBex.Core.Oturumlar;

/// <summary>Bu sunucudaki Windows oturumlarını listeler ve kapatır (Uzak Masaüstü Hizmetleri API'si).</summary>
public static class OturumServisi
{
    /// <summary>
    /// A zero handle means the server this process runs on.
    /// </summary>
    private static readonly IntPtr BuSunucu = IntPtr.Zero;
    private const int WTSActive = 0, WTSDisconnected = 4;
    private const int WTSUserName = 5, WTSSessionInfo = 24;

    /// <summary>
    /// Bir kullanıcıya ait etkin ya da kopuk oturumlar. Kullanıcısı olmayanlar (hizmet oturumu,
    /// dinleyici) listede yoktur.
    /// </summary>
    public static IReadOnlyList<OturumBilgisi> Listele()
    {
        // 0 and 1 are the reserved and version arguments the API expects. SetLastError on the
        // import makes the failure code readable here.
        if (!WTSEnumerateSessionsW(BuSunucu, 0, 1, out IntPtr dizi, out int adet))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var liste = new List<OturumBilgisi>();
        try
        {
            int boy = Marshal.SizeOf<WTS_SESSION_INFOW>();
            for (int i = 0; i < adet; i++)
            {
                // The native result is a packed array, so entry i starts at i * size bytes past
                // the array start.
                var o = Marshal.PtrToStructure<WTS_SESSION_INFOW>(dizi + i * boy);
                if (o.State != WTSActive && o.State != WTSDisconnected) continue;
                string? kullanici = Sor(o.SessionId, WTSUserName, Marshal.PtrToStringUni);
                WTSINFOW? bilgi = Sor(o.SessionId, WTSSessionInfo,
                    p => (WTSINFOW?)Marshal.PtrToStructure<WTSINFOW>(p));
                // A session that ends while it is being queried is left out.
                if (string.IsNullOrEmpty(kullanici) || bilgi == null) continue;
                liste.Add(new OturumBilgisi(o.SessionId, kullanici!, o.State == WTSDisconnected,
                    Zaman(bilgi.Value.LogonTime), Zaman(bilgi.Value.DisconnectTime),
                    Zaman(bilgi.Value.LastInputTime)));
            }
        }
        finally
        {
            // Frees the enumeration array even if reading a session throws.
            WTSFreeMemory(dizi);
        }
        return liste;
    }

    /// <summary>Oturumu kapatır (oturumu kapat = log off); başarılıysa true.</summary>
    public static bool Kapat(uint kimlik) => WTSLogoffSession(BuSunucu, kimlik, false);

    /// <summary>
    /// The callback must copy what it needs, because the buffer is freed as soon as it returns. A
    /// failed query yields default, which is null for the types used here.
    /// </summary>
    private static T? Sor<T>(uint kimlik, int sinif, Func<IntPtr, T> oku)
    {
        if (!WTSQuerySessionInformationW(BuSunucu, kimlik, sinif, out IntPtr tampon, out _))
            return default;
        try { return oku(tampon); }
        finally { WTSFreeMemory(tampon); }
    }

    /// <summary>
    /// Zero means Windows has no time for that event. Other values become a local-time
    /// DateTimeOffset.
    /// </summary>
    private static DateTimeOffset? Zaman(long dosyaZamani) =>
        dosyaZamani == 0 ? null : DateTimeOffset.FromFileTime(dosyaZamani);

    /// <summary>
    /// Field order and types must match the native struct, or the array stride and State will be
    /// read wrongly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFOW
    {
        public uint SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOW
    {
        public int State;
        public uint SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
            IncomingCompressedBytes, OutgoingCompressedBytes;
        /// <summary>
        /// Inline fixed-length character arrays whose sizes set the offsets of the time fields
        /// after them. Changing a length shifts every time value.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr sunucu, int ayrik, int surum,
        out IntPtr dizi, out int adet);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr sunucu, uint kimlik, int sinif,
        out IntPtr tampon, out int boy);

    /// <summary>
    /// bekle is passed as false, so the call returns without waiting for the logoff to complete.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr sunucu, uint kimlik, bool bekle);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr tampon);
}
