using Microsoft.Win32;

namespace EvleBex.Kurulum;

/// <summary>
/// EldaTia.Kurulum.exe: argümansız sihirbaz; /kaldir [/veriyisil], /denetim; başka argümanlarla
/// konsoldan kurulum (/hedef: /veri: /port: /ad: /kapsam: /anahtar: /sessiz).
/// </summary>
internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.Length == 0) return Sihirbaz.Calistir();
        var s = Secenekler.Ayir(args, out var kip, out var hata);
        if (hata is not null)
        {
            Ortak.Hata(hata);
            Ortak.Yaz("Kullanim: EldaTia.Kurulum.exe [/hedef:klasor] [/veri:klasor] [/port:8443] [/ad:dis-adres]");
            Ortak.Yaz("          [/kapsam:any|LocalSubnet] [/anahtar:lisans] [/sessiz]");
            Ortak.Yaz("          EldaTia.Kurulum.exe /kaldir [/veriyisil]  |  /denetim");
            return 2;
        }
        // Folders not given on the command line come, as in Kaldirma, from what the install wrote to the
        // registry, so /denetim checks and a reinstall keeps the installed folders.
        using (var k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Progress Bilisim\\EldaTia"))
        {
            if (s.Hedef == Ortak.VarsayilanHedef) s.Hedef = k?.GetValue("Kurulum") as string ?? s.Hedef;
            if (s.Veri == Ortak.VarsayilanVeri) s.Veri = k?.GetValue("Veri") as string ?? s.Veri;
        }
        return kip switch
        {
            "kaldir" => Kaldirma.Calistir(s),
            "denetim" => Denetim.Calistir(s),
            _ => Kurulum.Calistir(s),
        };
    }
}
