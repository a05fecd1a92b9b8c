/*
 * Translates Turkish source texts into English by exact lookup in dictionaries keyed by the
 * Turkish text, and returns any text that is not found unchanged. The portal chooses the language
 * per request: Tarayicidan picks "tr" or "en" from the browser's Accept-Language header, and the
 * caller passes the result to Cevir. The console instead calls Ayarla once, which sets a
 * process-wide language that Al applies to every text. Both paths fall back through Secilen, which
 * resolves "otomatik" or an unknown code from the Windows installation's UI language.
 */
using System.Globalization;

namespace EvleBex.Core;

/// <summary>
/// Çeviri: kaynak metinler Türkçedir; İngilizce karşılıkları buradaki tablolardadır. Tabloda
/// olmayan metin olduğu gibi döner. Portal her istekte dili tarayıcıdan seçer
/// (<see cref="Cevir"/>), konsol bir kez <see cref="Ayarla"/> ile seçer (<see cref="Al"/>).
/// </summary>
public static partial class Dil
{
    /// <summary>
    /// Process-wide console language; until Ayarla runs, Al returns source texts untranslated.
    /// </summary>
    private static string _konsolDili = "tr";

    /// <summary>Metni verilen dile ("tr" ya da "en") çevirir.</summary>
    public static string Cevir(string dil, string metin)
    {
        // Any language other than "en", unknown codes included, returns the text as is; a null
        // text comes back as null instead of reaching the dictionary lookup.
        if (dil != "en" || metin == null) return metin!;
        // The portal table is checked first, so if a text appears in both tables the portal's
        // English wins. Keys match exactly and case-sensitively, including newlines and leading
        // dashes.
        return PortalMetinleri.TryGetValue(metin, out var en) || KonsolMetinleri.TryGetValue(metin, out en) ? en : metin;
    }

    /// <summary>
    /// Accept-Language başlığından portalın dilini seçer: "tr" ya da "en". Tarayıcı desteklenmeyen
    /// bir dil isterse ayarlardaki seçim kullanılır; o da "otomatik" ise Windows'un dili.
    /// </summary>
    public static string Tarayicidan(string acceptLanguage, string yedekDilKodu)
    {
        // Example: "en-US,en;q=0.9,tr;q=0.8" becomes (en-us, 1), (en, 0.9), (tr, 0.8); entries
        // with weight 0 or below are dropped, so "tr;q=0" never selects Turkish.
        var istenen = (acceptLanguage ?? "").Split(',')
            .Select(parca => parca.Split(';'))
            .Select(p => (dil: p[0].Trim().ToLowerInvariant(), q: Agirlik(p)))
            .Where(x => x.q > 0)
            .OrderByDescending(x => x.q);
        // OrderByDescending is stable, so equal weights keep their header order: "tr-TR,en"
        // returns "tr".
        foreach (var (dil, _) in istenen)
        {
            if (dil == "tr" || dil.StartsWith("tr-")) return "tr";
            if (dil == "en" || dil.StartsWith("en-")) return "en";
        }
        // Reached for an empty header, "*", or a list of only unsupported languages such as
        // "de,fr".
        return Secilen(yedekDilKodu);
    }

    /// <summary>Konsolun dilini bu süreç için ayarlar ("tr", "en" ya da "otomatik").</summary>
    public static void Ayarla(string dilKodu) => _konsolDili = Secilen(dilKodu);

    /// <summary>Konsol metnini konsolun diline çevirir; değişken varsa biçimler.</summary>
    public static string Al(string metin, params object?[] args)
    {
        var ceviri = Cevir(_konsolDili, metin);
        // Formats only when arguments are given, so texts with literal braces pass through
        // untouched; English entries must keep the same {0} placeholders as the Turkish ones.
        return args is { Length: > 0 } ? string.Format(ceviri, args) : ceviri;
    }

    /// <summary>"tr" ya da "en"; "otomatik" ve tanınmayan değerler Windows arayüz diline göre seçilir.</summary>
    private static string Secilen(string? dilKodu) => (dilKodu ?? "").Trim().ToLowerInvariant() switch
    {
        "tr" => "tr",
        "en" => "en",
        _ => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en",
    };

    /// <summary>
    /// Reads a language entry's weight from the parameters after the tag, e.g. ["tr", "q=0.8"]
    /// gives 0.8.
    /// </summary>
    private static double Agirlik(string[] parcalar)
    {
        foreach (var p in parcalar.Skip(1))
        {
            var s = p.Trim();
            // The invariant culture makes "0.8" parse the same on a Turkish-locale server, where
            // the decimal separator is a comma. The prefix match is case-sensitive, so "Q=0.5" is
            // not read.
            if (s.StartsWith("q=") && double.TryParse(s.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var q))
                return q;
        }
        // No q parameter, or one that does not parse, counts as full weight 1, so "tr;q=abc" still
        // ranks first.
        return 1;
    }

    /// <summary>Portalın (Sayfa ve WebPortali) metinleri.</summary>
    private static readonly Dictionary<string, string> PortalMetinleri = new()
    {
        ["Uygulamalarınıza girmek için oturum açın."] = "Sign in to reach your applications.",
        ["Bu sunucuda zaten açık bir Windows oturumunuz var ve sunucu her kullanıcıya tek oturum izni veriyor.\n" +
         "Uygulama açılmayabilir ya da diğer oturumunuza bağlanabilir. Diğer oturumu kapatıp yeniden deneyin."] =
            "You already have a Windows session on this server, and the server allows one session per user.\n" +
            "The application may not open, or may connect to your other session. Close the other session and try again.",
        ["Kullanıcı adı"] = "User name",
        ["Parola"] = "Password",
        ["Doğrulama kodu"] = "Verification code",
        ["6 hane"] = "6 digits",
        ["Authenticator kaydınız yoksa boş bırakın."] = "Leave this empty if you have not enrolled an authenticator.",
        ["Giriş"] = "Sign in",
        [" — ikinci adım kaydı gerekiyor."] = " — two-step verification enrolment is required.",
        ["1. Authenticator uygulamanızla aşağıdaki kodu okutun."] = "1. Scan the code below with your authenticator app.",
        ["Okutamıyorsanız elle girin:"] = "If you cannot scan it, enter this by hand:",
        ["2. Yedek kodlarınızı saklayın — bir daha gösterilmeyecek:"] = "2. Keep your backup codes — they will not be shown again:",
        ["3. Uygulamadaki kodu yazın"] = "3. Enter the code shown in the app",
        ["Kaydı tamamla"] = "Complete enrolment",
        ["Vazgeç ve çık"] = "Cancel and sign out",
        ["İkinci adım kaydı"] = "Two-step enrolment",
        ["Bu adresle uygulamalar açılmaz. Doğru adres: "] = "Applications do not open from this address. The correct address: ",
        ["Çıkış"] = "Sign out",
        ["Henüz yayınlanmış uygulama yok"] = "No applications have been published yet",
        ["Yöneticiniz yönetim konsolundaki Web sekmesinden uygulama ekleyince burada görünecek."] = "They will appear here once your administrator adds them on the Web tab of the management console.",
        ["Uygulamaya tıkladığınızda bir bağlantı dosyası iner; açtığınızda program kendi penceresinde başlar. Windows parolanız bir kez daha sorulur."] = "Clicking an application downloads a connection file; when you open it, the program starts in its own window. You will be asked for your Windows password once more.",
        ["Uygulamaya tıkladığınızda kendi sekmesinde açılır; indirme ya da kurulum gerekmez. Programı kapattığınızda o sekme kendiliğinden kapanır ve bu sayfaya dönersiniz."] = "Clicking an application opens it in its own tab; nothing to download or install. When you close the program, that tab closes by itself and you return to this page.",
        ["Uygulamaya tıkladığınızda bu sekmede açılır; indirme ya da kurulum gerekmez."] = "Clicking an application opens it in this tab; nothing to download or install.",
        ["Uygulamalar"] = "Applications",
        ["Yine de dene"] = "Try anyway",
        ["Uygulamalara dön"] = "Back to applications",
        ["Açılıyor…"] = "Opening…",
        ["Kendiliğinden açılmazsa buraya tıklayın."] = "If it does not open by itself, click here.",
        ["Açılmazsa buraya tıklayın."] = "If it does not open, click here.",
        ["Kapatıldı."] = "Closed.",
        ["İndirildi:"] = "Downloaded:",
        ["Ekran klavyesini açar; bastığınız tuş doğrudan uygulamaya gider"] = "Opens the on-screen keyboard; the keys you press go straight to the application",
        ["Klavye"] = "Keyboard",
        ["Belgelerim klasörüne kaydettiğiniz dosyaları bilgisayarınıza indirin"] = "Download the files you saved in your Documents folder to your computer",
        ["Dosyalar"] = "Files",
        ["Kapat"] = "Close",
        ["Kayıt açılamadı. Yöneticinize başvurun."] = "Enrolment could not be opened. Contact your administrator.",
        ["Kullanıcı adı ve parola gerekli."] = "User name and password are required.",
        ["Kullanıcı adı, parola ya da kod hatalı."] = "User name, password or code is incorrect.",
        ["Doğrulama kodu gerekli."] = "Verification code is required.",
        ["Doğrulama yapılamadı. Yöneticinize başvurun."] = "Verification could not be carried out. Contact your administrator.",
        ["Çok fazla başarısız deneme. Birkaç dakika sonra tekrar deneyin."] = "Too many failed attempts. Try again in a few minutes.",
        ["Kod tutmadı. Uygulamadaki güncel kodu yazın."] = "The code did not match. Enter the current code from the app.",
        ["Kayıt tamamlanamadı. Yöneticinize başvurun."] = "Enrolment could not be completed. Contact your administrator.",
    };
}
