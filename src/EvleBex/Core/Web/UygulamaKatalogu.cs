/*
 * Reads, writes and deletes published-program entries under one HKLM key, with one subkey per
 * program named by its alias. Listele rebuilds Uygulama records from the subkey values on every
 * call, so nothing is cached. Bul searches that full list, hidden entries included. Yaz creates or
 * overwrites one subkey from a record, and Sil removes a subkey matched without regard to case.
 * Yaz and Sil report a problem as false plus an out message instead of throwing.
 */
using Microsoft.Win32;

namespace EvleBex.Core.Web;

/// <summary>
/// Yayınlanan programlar: Windows'un RemoteApp listesi
/// (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TSAppAllowList\Applications).
/// Portal her istekte buradan okur; yeni bir program yeniden başlatmadan görünür.
/// </summary>
public static class UygulamaKatalogu
{
    private const string Anahtar = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TSAppAllowList\Applications";

    /// <summary>Listedeki programlar; gizliler yalnız <paramref name="gizlilerDahil"/> ile gelir.</summary>
    public static IReadOnlyList<Uygulama> Listele(bool gizlilerDahil = false)
    {
        var liste = new List<Uygulama>();
        // When the key is missing because nothing has been published yet, the empty list is
        // returned.
        using var kok = Registry.LocalMachine.OpenSubKey(Anahtar);
        if (kok == null) return liste;
        foreach (var takma in kok.GetSubKeyNames())
        {
            using var k = kok.OpenSubKey(takma);
            var yol = k?.GetValue("Path") as string;
            // A subkey that cannot be opened or has no Path value is skipped and never listed.
            if (k == null || string.IsNullOrWhiteSpace(yol)) continue;
            // The name falls back to the alias. Arguments are read only when CommandLineSetting is
            // 2, so a stored RequiredCommandLine under setting 0 reads as empty. A missing
            // ShowInTSWA counts as visible.
            var uyg = new Uygulama(takma, k.GetValue("Name") as string ?? takma, yol,
                Sayi(k, "CommandLineSetting", 0) == 2 ? k.GetValue("RequiredCommandLine") as string ?? "" : "",
                Sayi(k, "IconIndex", 0), Sayi(k, "ShowInTSWA", 1) != 0);
            if (gizlilerDahil || uyg.Gorunur) liste.Add(uyg);
        }
        return liste.OrderBy(u => u.GorunenAd, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Takma adıyla (büyük/küçük harf farkı gözetmeden) arar; gizliler de bulunur.</summary>
    public static Uygulama? Bul(string takma) =>
        Listele(true).FirstOrDefault(u => u.Takma.Equals(takma, StringComparison.OrdinalIgnoreCase));

    /// <summary>Programı yayınlar ya da kaydını günceller.</summary>
    public static bool Yaz(Uygulama uyg, out string sorun)
    {
        sorun = "";
        if (!Uygulama.TakmaGecerli(uyg.Takma))
        {
            sorun = "Takma ad yalnızca harf, rakam, nokta, tire ve alt çizgi içerebilir.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(uyg.Yol))
        {
            sorun = "Programın yolu boş.";
            return false;
        }
        try
        {
            // CreateSubKey opens an existing subkey or makes a new one, so this both publishes and
            // updates; values not written below are kept.
            using var k = Registry.LocalMachine.CreateSubKey(Anahtar + "\\" + uyg.Takma);
            k.SetValue("Name", string.IsNullOrWhiteSpace(uyg.GorunenAd) ? uyg.Takma : uyg.GorunenAd);
            k.SetValue("Path", uyg.Yol);
            k.SetValue("VPath", uyg.Yol);
            k.SetValue("IconPath", uyg.Yol);
            k.SetValue("IconIndex", uyg.SimgeSirasi, RegistryValueKind.DWord);
            k.SetValue("ShowInTSWA", uyg.Gorunur ? 1 : 0, RegistryValueKind.DWord);
            // This mirrors Listele: 2 only when there are arguments, otherwise 0, and
            // RequiredCommandLine is still written, as "" when empty.
            k.SetValue("CommandLineSetting", string.IsNullOrEmpty(uyg.Argumanlar) ? 0 : 2, RegistryValueKind.DWord);
            k.SetValue("RequiredCommandLine", uyg.Argumanlar ?? "");
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            sorun = "Kayıt defterine yazılamadı: " + e.Message;
            return false;
        }
    }

    /// <summary>Programı listeden çıkarır; programın kendisi silinmez.</summary>
    public static bool Sil(string takma, out string sorun)
    {
        sorun = "";
        try
        {
            using var kok = Registry.LocalMachine.OpenSubKey(Anahtar, true);
            // The real subkey name is looked up without regard to case, so "notepad" deletes a
            // subkey named "Notepad".
            var ad = kok?.GetSubKeyNames().FirstOrDefault(a => a.Equals(takma, StringComparison.OrdinalIgnoreCase));
            if (kok == null || ad == null)
            {
                sorun = "Uygulama listede yok: " + takma;
                return false;
            }
            // With false, a subkey that disappeared after the lookup raises no exception.
            kok.DeleteSubKeyTree(ad, false);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException)
        {
            sorun = "Kayıt defterinden silinemedi: " + e.Message;
            return false;
        }
    }

    private static int Sayi(RegistryKey k, string ad, int varsayilan)
    {
        // GetValue returns the default when the value is missing. A non-numeric string such as
        // "abc" throws FormatException and also gives the default, while the string "2" converts
        // to 2.
        try { return Convert.ToInt32(k.GetValue(ad, varsayilan)); }
        catch (FormatException) { return varsayilan; }
    }
}
