using Microsoft.Win32;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Windows'un "her kullanıcıya tek oturum" kısıtı (fSingleSessionPerUser): açıkken sunucuda zaten
/// oturumu olan kişi uygulamayı tarayıcıda yeni bir oturumda açamaz.
/// </summary>
public static class TekOturum
{
    /// <summary>Kısıt açık ve kişinin sunucuda oturumu varsa uyarı metni, yoksa null.</summary>
    public static string? Engel(string kullanici, IReadOnlyList<OturumBilgisi>? oturumlar)
    {
        using (RegistryKey? k = Registry.LocalMachine.OpenSubKey(
                   @"SYSTEM\CurrentControlSet\Control\Terminal Server"))
        {
            if (k?.GetValue("fSingleSessionPerUser") is not int deger || deger == 0) return null;
        }
        string kisi = Kurtarma.Sadelestir(kullanici);
        if (!(oturumlar ?? OturumServisi.Listele()).Any(o => Kurtarma.Sadelestir(o.Kullanici) == kisi))
            return null;
        return "Bu sunucuda zaten açık bir Windows oturumunuz var ve sunucu her kullanıcıya tek oturum izni veriyor.\n" +
               "Uygulama açılmayabilir ya da diğer oturumunuza bağlanabilir. Diğer oturumu kapatıp yeniden deneyin.";
    }
}
