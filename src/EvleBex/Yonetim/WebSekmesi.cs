/*
 * Edits the web portal section of the settings file and shows live status around it. The
 * constructor calls Kur to build every control, then Yukle to copy one Ayarlar snapshot into those
 * controls and set _yuklendi. Tazele and Kaydet both need that flag before they touch the file.
 * Kaydet re-reads the file, overwrites only the fields this tab shows and writes it back.
 * Publishing apps, per-app visibility lists and registration resets are written as soon as each
 * action completes; every other field waits for the save button. Opening or closing the portal
 * saves, restarts the service through net.exe and polls a loopback TCP connect to see the result.
 */
using System.Diagnostics;
using System.Net.Sockets;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Web;

namespace EvleBex.Yonetim;

/// <summary>
/// Konsoldaki "Web" sekmesi.
/// </summary>
public sealed class WebSekmesi : UserControl
{
    /// <summary>Etiket sütunu sabit genişlikte; böylece tüm kutular aynı başlangıçta hizalanır.</summary>
    internal const int EtiketGenisligi = 250;

    /// <summary>
    /// Minimum width of every group box that Kutu creates; a box still grows past it through
    /// AutoSize when its content is wider.
    /// </summary>
    private const int KutuGenisligi = 800;

    /// <summary>
    /// Path of the settings file. Each read and write in this tab goes through Ayarlar.Oku and Yaz
    /// on this path, so the tab keeps no Ayarlar object after Yukle.
    /// </summary>
    private readonly string _ayarYolu;
    /// <summary>
    /// Status-line callback. It is also passed to ServisiYenidenBaslat and GecitServisi.Baslat so
    /// their messages reach the same place.
    /// </summary>
    private readonly Action<string> _durum;

    /// <summary>
    /// Published applications. Each item's Tag holds the Uygulama it shows, and Secili reads the
    /// selection back from there.
    /// </summary>
    private readonly ListView _uygulamalar = new();
    private readonly Label _portalDurumu = new()
    {
        AutoSize = true, Font = new Font(Control.DefaultFont.FontFamily, 10.5F, FontStyle.Bold),
        Margin = new Padding(0, 4, 12, 0),
    };
    private readonly Button _acKapat = new() { Size = new Size(150, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 0, 0) };
    private readonly LinkLabel _adresBaglantisi = new() { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
    /// <summary>
    /// Same range as a TCP port. Yukle clamps the stored value into it before assigning.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 90 };
    /// <summary>
    /// Index 0 is saved as "hepsi" and index 1 as "yerel"; Yukle maps the text back to the same
    /// indexes.
    /// </summary>
    private readonly ComboBox _erisim = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly NumericUpDown _oturumDakika = new() { Minimum = 5, Maximum = 1440, Width = 90 };
    private readonly TextBox _kapsam = new() { Width = 280 };
    private readonly CheckBox _tarayici = new() { Text = "Uygulamalar tarayıcının içinde çalışsın", AutoSize = true };
    private readonly CheckBox _yeniSekme = new() { Text = "Her uygulama kendi sekmesinde açılsın; kapatılınca sekme kapansın", AutoSize = true };
    private readonly CheckBox _sekmeKapaninca = new() { Text = "Sekme kapanınca o uygulamanın Windows oturumunu da kapat", AutoSize = true };
    private readonly CheckBox _dosyaIndir = new() { Text = "Kaydedilen dosya kullanıcının bilgisayarına insin (Masaüstü, Belgelerim, İndirilenler)", AutoSize = true };
    private readonly Label _tarayiciDurumu = new() { AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
    private readonly Button _tarayiciOnar = new() { Text = "Onar", Visible = false, AutoSize = true, MinimumSize = new Size(110, 26), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 2, 8, 0) };
    /// <summary>
    /// The item order is the saved mode: 0 is "kayitliysa", 1 is "secili" and 2 is "zorunlu" in
    /// Kaydet. IkinciAdimiTazele enables the people picker only at index 1.
    /// </summary>
    private readonly ComboBox _ikinciAdim = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 360,
        Items = { "Yalnız kaydı olana sorulsun", "Seçtiğim kişi ve gruplara zorunlu", "Herkese zorunlu" },
    };
    /// <summary>
    /// Working copy of the people and groups used in mode 1. KimlerDuzenle replaces it, and only
    /// Kaydet writes it to the file.
    /// </summary>
    private string[] _ikinciAdimKimler = Array.Empty<string>();
    private readonly Button _kimler = new() { Text = "Kimler…", AutoSize = true, MinimumSize = new Size(120, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0) };
    private readonly Label _kimlerOzet = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    private readonly Label _ikinciAdimUyari = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(760, 0), Margin = new Padding(0, 6, 0, 0) };
    private readonly ListView _makineler = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, Height = 140, Width = 760 };
    private readonly Button _makineEkle = new() { Text = "Ekle…", AutoSize = true, MinimumSize = new Size(110, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0) };
    private readonly Button _makineDuzenle = new() { Text = "Düzenle…", AutoSize = true, MinimumSize = new Size(110, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0) };
    private readonly Button _makineKaldir = new() { Text = "Kaldır", AutoSize = true, MinimumSize = new Size(110, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0) };
    /// <summary>
    /// Working map from machine name to MAC address, with case-insensitive keys. Yukle replaces it
    /// and MacYaz edits it. Kaydet rebuilds the saved MAC map from the list rows, not from this
    /// dictionary.
    /// </summary>
    private Dictionary<string, string> _macler = new(StringComparer.OrdinalIgnoreCase);
    private readonly Label _makineOzet = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Second-step registrations loaded from KullaniciDeposu. The first column is the user name
    /// that KaydiSifirla deletes.
    /// </summary>
    private readonly ListView _kayitlilar = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, Height = 150, Width = 760 };
    private readonly TextBox _sunucuAdi = new() { Width = 280 };
    private readonly TextBox _agGecidi = new() { Width = 280 };
    private readonly TextBox _sertifika = new() { Width = 340 };
    /// <summary>
    /// Becomes true only at the end of Yukle's field copying. If Yukle throws before that point,
    /// Tazele does nothing and Kaydet refuses to write.
    /// </summary>
    private bool _yuklendi;
    /// <summary>
    /// The last value each shared box received from the file. When the box text still equals it,
    /// the user has not edited that box. Tazele then refreshes the box from the file, and Kaydet
    /// leaves the stored value alone.
    /// </summary>
    private string _sunucuAdiYuklenen = "";
    private string _sertifikaYuklenen = "";
    private readonly TextBox _firmaAdi = new() { Width = 280 };
    /// <summary>
    /// Read-only, so the path changes only through Yukle, LogoSec and LogoKaldir; LogoSec checks
    /// the file before accepting it.
    /// </summary>
    private readonly TextBox _logo = new() { Width = 340, ReadOnly = true };
    /// <summary>
    /// Index 0 is saved as "otomatik", 1 as "tr" and 2 as "en".
    /// </summary>
    private readonly ComboBox _arayuzDili = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 280,
        Items = { "Otomatik (Windows diline göre)", "Türkçe", "English" },
    };
    private readonly Label _logoDurumu = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };

    /// <summary>
    /// The host passes an already-read Ayarlar; later reads go through ayarYolu.
    /// </summary>
    public WebSekmesi(string ayarYolu, Ayarlar ayar, Action<string> durum)
    {
        _ayarYolu = ayarYolu;
        _durum = durum;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;
        Padding = new Padding(16);
        // Kur must run before Yukle. Kur adds _erisim's items, and Yukle sets its SelectedIndex,
        // which would throw on an empty list.
        Kur();
        Yukle(ayar);
    }

    /// <summary>
    /// Builds the whole layout once and wires every event. Boxes are added top to bottom in the
    /// order they appear on screen.
    /// </summary>
    private void Kur()
    {
        _uygulamalar.View = View.Details;
        _uygulamalar.FullRowSelect = true;
        _uygulamalar.MultiSelect = false;
        _uygulamalar.Height = 200;
        _uygulamalar.Width = 760;
        _uygulamalar.Columns.Add("Ad", 190);
        _uygulamalar.Columns.Add("Program", 400);
        _uygulamalar.Columns.Add("Portalda", 90);
        _uygulamalar.Columns.Add("Kimler görebilir", 200);
        // Double-clicking a row does the same thing as the Düzenle button.
        _uygulamalar.DoubleClick += UygulamaDuzenle;

        _erisim.Items.AddRange(new object[] { "Ağdaki bilgisayarlardan girilebilsin", "Yalnız bu sunucudan (deneme için)" });
        // Default until Yukle sets the stored choice.
        _erisim.SelectedIndex = 0;

        // Kişi ve gruba göre atanan uzak masaüstü bilgisayarlarının kurgusu.
        _makineler.Columns.Add("Kişi veya grup", 260);
        _makineler.Columns.Add("Bilgisayar", 200);
        _makineler.Columns.Add("MAC (uyandırma)", 190);
        // The list view and the Düzenle button share one handler, which edits the first selected
        // row.
        _makineler.DoubleClick += (_, _) => MakineDuzenle();
        _makineEkle.Click += (_, _) => MakineEkle();
        _makineDuzenle.Click += (_, _) => MakineDuzenle();
        _makineKaldir.Click += (_, _) => MakineKaldir();

        _kayitlilar.Columns.Add("Kullanıcı", 200);
        _kayitlilar.Columns.Add("Yöntem", 130);
        _kayitlilar.Columns.Add("Durum", 170);
        _kayitlilar.Columns.Add("Son giriş", 160);
        _kimler.Click += KimlerDuzenle;
        _tarayiciOnar.Click += (_, _) => TarayiciyiOnar();
        _ikinciAdim.SelectedIndexChanged += (_, _) => IkinciAdimiTazele();
        _acKapat.Click += (_, _) => AcKapat();
        _adresBaglantisi.LinkClicked += (_, _) => TarayicidaAc();
        // A port change rewrites the link at once. The running/stopped label keeps its old state
        // until DurumuTazele probes again.
        _port.ValueChanged += (_, _) => AdresiYaz();

        // A top-down panel with no wrapping that sizes to its content. Together with the tab's
        // AutoScroll, a body taller than the window scrolls instead of being clipped.
        var govde = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Dock = DockStyle.Top };

        govde.Controls.Add(Kutu("Portalda görünen uygulamalar",
            _uygulamalar,
            Dugmeler(
                Dugme("Uygulama ekle", UygulamaEkle),
                Dugme("Düzenle", UygulamaDuzenle),
                Dugme("Yayından çıkar", UygulamaCikar),
                Dugme("Gizle / göster", GorunurlukDegistir),
                Dugme("Kimler görebilir", YetkiDuzenle),
                Dugme("Yenile", (_, _) => UygulamalariYukle())),
            Aciklama("Buraya eklediğiniz program, kullanıcının tarayıcısında bir kutucuk olarak görünür ve tıklayınca kendi penceresinde açılır. Liste Windows'un RemoteApp listesiyle aynıdır.")));

        // The brand box goes second, between the applications box and the portal box.
        MarkaKutusu(govde);

        govde.Controls.Add(Kutu("Portal",
            Dugmeler(_portalDurumu, _acKapat),
            TekSatir(_adresBaglantisi),
            Bosluk(),
            Satir("Port:", _port),
            Satir("Kimler girebilsin:", _erisim),
            Satir("Kaç dakika sonra yeniden sorulsun:", _oturumDakika),
            Aciklama("Portal, kullanıcıdan Windows parolasını ister; authenticator kaydı olanlara ayrıca kod sorar.")));

        govde.Controls.Add(Kutu("Dışarıdan erişim",
            Satir("Alan adı (dış adres):", _sunucuAdi),
            Dugmeler(Dugme("Dış adresi bul", (_, _) => DisAdresiBul())),
            Bosluk(),
            Satir("İzin verilen ağlar:", _kapsam),
            Aciklama("Bu kutu Sertifika sekmesindeki \"Alan adı\" ile AYNI ayardır; hangisinden yazarsanız yazın ikisi de değişir.\r\n\r\n" +
                     "Alan adı boşsa her yerde sunucunun ADI kullanılır — o ad yalnız iç ağda çözülür ve dışarıdan gelen kullanıcı hiçbir yere ulaşamaz. \"Dış adresi bul\" düğmesi sunucunun dışarıdan nasıl göründüğünü sorar ve buraya yazar; sabit IP yoksa alan adınızı yazın.\r\n\r\n" +
                     "İzin verilen ağlar: varsayılan LocalSubnet, yani yalnızca sunucunun bulunduğu ağ — dışarıdan gelen bağlantı bu haliyle sessizce düşer. Dışarıya açmak için any yazın; VPN'den gelenler için VPN ağını (10.8.0.0/24 gibi).\r\n\r\n" +
                     "Modemde YALNIZ portal portunu yönlendirmek yeterlidir; geçit portalın portundan sunuluyor.")));


        govde.Controls.Add(Kutu("Tarayıcıda çalıştırma",
            TekSatir(_tarayici),
            TekSatir(_yeniSekme),
            TekSatir(_sekmeKapaninca),
            TekSatir(_dosyaIndir),
            Dugmeler(_tarayiciDurumu, _tarayiciOnar, Dugme("Yenile", (_, _) => TarayiciDurumunuTazele())),
            Aciklama(
                "Açıkken tıklanan uygulama doğrudan sekmenin içinde çalışır: indirme yok, istemci yok. " +
                "Kapalıyken bir bağlantı dosyası iner ve Windows uzak masaüstü istemcisi açar.\r\n\r\n" +
                "Bu işi ürünün kendi köprüsü yapıyor; kurulum onu kurar ve çalışır durumda tutar, ayrı bir ekran gerekmez. " +
                "Bozulursa yukarıdaki satır kırmızıya döner ve \"Onar\" düğmesi çıkar; ayrıntı için EldaTia-Kurulum.exe /denetim.\r\n\r\n" +
                "Kendi sekmesinde açılsın: kullanıcı uygulamayı kapattığında geçidin kendi ekranı (sunucu adı soran yabancı bir form) geliyordu; artık o sekme kendiliğinden kapanıyor ve portal arkadaki sekmede duruyor. Kapatılırsa uygulama aynı sekmede açılır ve program kapatılınca uygulama listesine dönülür — geçidin ekranı iki durumda da gösterilmiyor.\r\n\r\n" +
                "Sekme kapanınca oturumu da kapat: tek oturum kısıtı kapalı olduğu için her tıklama YENİ bir Windows oturumu açıyor ve sekme kapandığında o oturum sunucuda çalışmaya devam ediyordu (boşta/kopuk bekçisi de toplamıyordu: geçidin istemcisi bağlı kaldığı için oturum \"etkin\" görünüyor). Açıkken portal, yalnızca kendi açtığı ve kesin olarak eşleştirdiği oturumu kapatır; hangisi olduğu kesin değilse hiçbir şeye dokunmaz. DİKKAT: sekmeyi kapatmak, o uygulamada kaydedilmemiş işi de kapatır.\r\n\r\n" +
                "Kaydedilen dosya kullanıcının bilgisayarına insin: kullanıcı uzak oturumda \"Kaydet\" dediğinde kendi diskini göremez — geçit kipinde uzak masaüstü istemcisi SUNUCUDA çalışır, yönlendirilecek \"istemci diski\" yine sunucunun diski olurdu. Bunun yerine kullanıcı her zamanki gibi kaydeder ve dosya birkaç saniye içinde tarayıcısının indirilenlerine düşer; fazladan tık yok. Masaüstü, Belgelerim ve İndirilenler izlenir: \"Kaydet\" penceresi Masaüstü'nü önerdiği için yalnızca Belgelerim'i izlemek sahada hiç işe yaramadı. Yalnızca uygulama açıldıktan SONRA yazılan dosyalar iner. Bu klasörlere kendi çalışma dosyalarını yazan bir uygulama varsa kapatın; o zaman şeritteki \"Dosyalar\" düğmesi kullanılır.\r\n\r\n" +
                "Uygulamanın üstünde ince bir şerit var: oradaki adlara tıklayarak açık uygulamayı kapatmadan ötekine geçilir. Aynı anda kaç oturum açılabileceğini \"Portal\" kutusundaki sınır belirler (varsayılan 2); daha fazla uygulamayı bir arada açacaksanız o sınırı yükseltin.")));

        // Only the product whose Urun.Kod equals this value gets the machine box. For other
        // products, Yukle still fills _makineler and Kaydet writes it back, so stored assignments
        // pass through unchanged.
        if (Urun.Kod == "rdtworemote")
        {
            govde.Controls.Add(Kutu("Kullanıcının kendi bilgisayarı",
                TekSatir(_makineler),
                Dugmeler(_makineEkle, _makineDuzenle, _makineKaldir),
                TekSatir(_makineOzet),
                Aciklama(
                    "Liste boşsa her şey BU sunucuda açılır — bugünkü davranış.\r\n\r\n" +
                    "Bir kişiye ya da gruba bilgisayar verirseniz, o kişinin uygulamaları kendi bilgisayarında açılır; portal yalnızca aracılık eder. Kişi adı grubun önündedir: birini grubun dışına almak için ona ayrı satır yazmanız yeterli.\r\n\r\n" +
                    "NİÇİN: Windows'ta terminal sunucu lisansı (RDS CAL) yükümlülüğü uzak masaüstüne değil, ÇOK OTURUMA bağlıdır. Bir makinede aynı anda birden çok masaüstü oturumu açmak lisans gerektirir; tek oturumlu bir bilgisayara bağlanmak gerektirmez. Herkesi tek sunucuya toplamak yerine kişileri kendi bilgisayarlarına yönlendirmek bu yükümlülüğü ortadan kaldırır.\r\n\r\n" +
                    "Hedef bilgisayarda uzak masaüstü açık olmalı ve kişi oraya kendi hesabıyla girebilmeli. \"Ekle\" penceresindeki \"Dene\" düğmesi bilgisayarın cevap verip vermediğini kaydetmeden önce söyler.\r\n\r\n" +
                    "DİKKAT: oturum uzak bilgisayarda açıldığı için buradaki oturum sayaçları onu göremez — sekme kapanınca oturum kapatma, boşta/kopuk bekçisi ve kendiliğinden dosya indirme yalnızca bu sunucuda açılan oturumlar için çalışır. Dosya zaten kullanıcının kendi bilgisayarında olduğu için indirmeye gerek de kalmaz.\r\n\r\n" +
                    "Sanal makine kurmayın: kaçışı sağlayan şey zaten sahip olunan fiziksel bilgisayarlardır. Sunucu üzerinde sanal Windows açmak başka bir lisanslamaya (VDI) girer.")));
        }

        // The warning label sits directly under the mode row, so a message about the emergency
        // switch or exempt accounts appears next to the setting it affects.
        govde.Controls.Add(Kutu("İkinci adım (doğrulama kodu)",
            Satir("Portal girişinde:", _ikinciAdim),
            Satir("Kimlerde zorunlu:", Dugmeler(_kimler, _kimlerOzet)),
            _ikinciAdimUyari,
            Bosluk(),
            Etiket("Kaydı olan kullanıcılar"),
            _kayitlilar,
            Dugmeler(Dugme("Kaydı sıfırla", KaydiSifirla), Dugme("Yenile", (_, _) => KayitlilariYukle())),
            Aciklama(
                "Portal fazladan bir YETKİ vermiyor: verdiği şey bir bağlantı dosyası ve kullanıcı onu elle de yazabilir; oturum açılırken Windows parolası yine sorulur. Bu yüzden varsayılan gevşek — kaydı olmayanı baştan çevirmek korumaya bir şey katmadan yeni kurulumda portala hiç kimsenin girememesine yol açıyordu.\r\n\r\n" +
                "\"Seçtiğim kişi ve gruplara zorunlu\": sahada istenen genellikle budur — dışarıdan giren birkaç kişiye zorunlu, iç ağdaki herkese değil. Seçilen kişi parolasını doğrulattıktan sonra portalda QR görür ve ilk kodu doğrulayana kadar uygulama listesine geçemez. Grup seçmek kişi seçmekten iyi: yeni çalışanı gruba eklemek yetiyor, bu ekrana dönmek gerekmiyor.\r\n\r\n" +
                "Listede kimse yoksa kimse zorlanmaz — bu, \"kimler görebilir\" listesinin TERSİ; orada boş liste herkes demek.\r\n\r\n" +
                "Kaydı sıfırlamak, kullanıcının authenticator kaydını siler: telefonu değişen kullanıcı bir daha giremez, kaydı silinince ilk girişte yeni QR görür. Kapsam dışındaki kullanıcının kaydı silinirse ikinci adım ona bir daha sorulmaz.")));
        govde.Controls.Add(Kutu("Bağlantı dosyası ve sertifika",
            Satir("Ağ geçidi (RD Gateway):", _agGecidi),
            Satir("Sertifika parmak izi:", _sertifika),
            Aciklama("Ağ geçidi boşsa doğrudan bağlanılır; bu alan yalnız indirilen bağlantı dosyası için geçerlidir (tarayıcıda çalıştırma kapalıysa). Sertifika boşsa ürün kendi sertifikasını üretir — dış adres yazılmışsa sertifikaya o da konur, yoksa tarayıcı ad uyuşmuyor diye daha sert uyarır.")));

        // The one button that saves the fields which are not written immediately.
        var kaydet = new Button { Text = "Ayarları kaydet", Size = new Size(150, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 0) };
        // The status message runs only when `Kaydet` wrote the file.
        kaydet.Click += (_, _) => { if (Kaydet()) _durum("Web ayarları kaydedildi."); };
        govde.Controls.Add(kaydet);

        Controls.Add(govde);
    }

    // ------------------------------------------------------------------
    // Yerleşim yardımcıları
    // ------------------------------------------------------------------
    private static Control Satir(string etiket, Control denetim)
    {
        // Builds a left-to-right row: a fixed-width label of EtiketGenisligi pixels, then the
        // control. The fixed width lines up every control's left edge across rows and boxes.
        var satir = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
        satir.Controls.Add(new Label { Text = etiket, AutoSize = false, Size = new Size(EtiketGenisligi, 22), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 8, 0) });
        // Replaces the control's own margin. For example, the Dugmeler panel passed in for
        // "Kimlerde zorunlu" loses its top margin of 8 and gets 2.
        denetim.Margin = new Padding(0, 2, 0, 0);
        satir.Controls.Add(denetim);
        return satir;
    }

    /// <summary>
    /// Bold sub-heading inside a box, such as the one above the registration list.
    /// </summary>
    private static Control Etiket(string metin) => new Label
    {
        Text = metin, AutoSize = true, Font = new Font(DefaultFont, FontStyle.Bold),
        Margin = new Padding(0, 6, 0, 4),
    };

    private static Control TekSatir(Control denetim)
    {
        // Changes the margin of the control it receives and returns that same control, not a
        // wrapper.
        denetim.Margin = new Padding(0, 2, 0, 6);
        return denetim;
    }

    /// <summary>
    /// Grey help text. MaximumSize is 760 wide and 0 high, so AutoSize wraps the text at 760 pixels
    /// and lets the label grow downward.
    /// </summary>
    internal static Control Aciklama(string metin) => new Label
    {
        Text = metin, ForeColor = Color.Gray, AutoSize = true,
        MaximumSize = new Size(760, 0), Margin = new Padding(0, 10, 0, 0),
    };

    /// <summary>
    /// Invisible 6-pixel-high spacer between groups of rows.
    /// </summary>
    private static Control Bosluk() => new Label { Height = 6, Width = 1, Margin = new Padding(0) };

    /// <summary>
    /// Horizontal row for any controls, not only buttons; status labels are placed here too.
    /// </summary>
    internal static Control Dugmeler(params Control[] icerik)
    {
        var satir = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        satir.Controls.AddRange(icerik);
        return satir;
    }

    /// <summary>
    /// Flat button with a minimum size of 120×28 that calls the given handler on click.
    /// </summary>
    internal static Button Dugme(string metin, EventHandler islev)
    {
        var dugme = new Button { Text = metin, AutoSize = true, MinimumSize = new Size(120, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0) };
        dugme.Click += islev;
        return dugme;
    }

    /// <summary>
    /// Group box with the given title, whose inner top-down panel stacks the controls in the order
    /// passed.
    /// </summary>
    internal static Control Kutu(string baslik, params Control[] icerik)
    {
        var kutu = new GroupBox
        {
            Text = baslik, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 10, 12, 12), Margin = new Padding(0, 0, 0, 16),
            MinimumSize = new Size(KutuGenisligi, 0),
        };
        var govde = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Dock = DockStyle.Top };
        govde.Controls.AddRange(icerik);
        kutu.Controls.Add(govde);
        return kutu;
    }

    /// <summary>
    /// Copies settings into the controls. Out-of-range numbers and unknown strings fall back to a
    /// fixed value instead of failing.
    /// </summary>
    private void Yukle(Ayarlar a)
    {
        // NumericUpDown throws when Value is outside Minimum..Maximum, so stored values are
        // clamped first. For example, 0 becomes 1 and 70000 becomes 65535.
        _port.Value = Math.Clamp(a.WebPort, 1, 65535);
        // Only "yerel", in any letter case, picks index 1. "hepsi", an empty string or any other
        // text picks 0.
        _erisim.SelectedIndex = a.WebAdres.Equals("yerel", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _oturumDakika.Value = Math.Clamp(a.WebOturumDakika, 5, 1440);
        _kapsam.Text = a.WebKapsam;

        // Trimmed and lowercased first, so " TR " picks Türkçe. Any other code, such as "otomatik"
        // or "de", picks the automatic entry.
        _arayuzDili.SelectedIndex = a.DilKodu.Trim().ToLowerInvariant() switch
        {
            "tr" => 1,
            "en" => 2,
            _ => 0,
        };
        _firmaAdi.Text = a.Yayinci;
        _logo.Text = a.WebLogo;

        _tarayici.Checked = a.WebTarayici;
        _yeniSekme.Checked = a.WebYeniSekme;
        _sekmeKapaninca.Checked = a.WebSekmeKapaninca;
        _dosyaIndir.Checked = a.WebDosyaIndir;

        // IkinciAdimZorunlu wins over IkinciAdimSecili: if both are true, the combo shows index 2.
        _ikinciAdim.SelectedIndex = a.IkinciAdimZorunlu ? 2 : a.IkinciAdimSecili ? 1 : 0;
        // Null becomes an empty array, so Ozet and the Length checks in IkinciAdimiTazele and
        // KimlerDuzenle always have an array.
        _ikinciAdimKimler = a.WebIkinciAdimKimler ?? Array.Empty<string>();

        // Copies the stored MAC map into a new case-insensitive dictionary. Later edits to _macler
        // leave a.WebMakineMac as it was, and lookups ignore case whatever comparer the settings
        // used.
        MakineleriGoster(a.WebMakineler, new Dictionary<string, string>(a.WebMakineMac, StringComparer.OrdinalIgnoreCase));

        _sunucuAdi.Text = a.WebSunucuAdi;
        _agGecidi.Text = a.WebAgGecidi;
        _sertifika.Text = a.WebSertifika;
        // These baselines let Tazele and Kaydet tell an edited shared box from one still showing
        // the file's value.
        _sunucuAdiYuklenen = _sunucuAdi.Text;
        _sertifikaYuklenen = _sertifika.Text;

        // Set once every field is copied. The refresh calls below read live state on their own and
        // do not depend on the flag.
        _yuklendi = true;
        DurumuTazele();
        TarayiciDurumunuTazele();
        LogoDurumunuYaz();
        IkinciAdimiTazele();
        UygulamalariYukle();
        KayitlilariYukle();
    }

    /// <summary>
    /// Re-reads the file and refreshes only the two shared boxes, and only where the user has not
    /// edited them. Other fields keep any unsaved edits. It then refreshes the portal probe, the
    /// bridge status and the registration list.
    /// </summary>
    public void Tazele()
    {
        if (!_yuklendi)
        {
            return;
        }

        try
        {
            var guncel = Ayarlar.Oku(_ayarYolu);
            // For example, the box shows its loaded value X and another tab saves Y: the box
            // switches to Y and Y becomes the new baseline. If the user had typed Z, Z stays and
            // still differs from the baseline, so Kaydet writes Z.
            if (_sunucuAdi.Text == _sunucuAdiYuklenen)
            {
                _sunucuAdi.Text = guncel.WebSunucuAdi;
                _sunucuAdiYuklenen = _sunucuAdi.Text;
            }

            if (_sertifika.Text == _sertifikaYuklenen)
            {
                _sertifika.Text = guncel.WebSertifika;
                _sertifikaYuklenen = _sertifika.Text;
            }

            DurumuTazele();
            TarayiciDurumunuTazele();
            KayitlilariYukle();
        }
        catch
        {
            // Okunamazsa bir sonraki tazelemede yeniden denenir.
        }
    }

    /// <summary>
    /// Rebuilds the application list from UygulamaKatalogu. The settings file is read once per
    /// rebuild to fill the "Kimler görebilir" column.
    /// </summary>
    private void UygulamalariYukle()
    {
        _uygulamalar.Items.Clear();
        // Gizliler de görünsün: gizlemek silmek değil.
        var ayar = Ayarlar.Oku(_ayarYolu);
        foreach (var u in UygulamaKatalogu.Listele(true))
        {
            // No entry for the app and an empty entry both show the "herkes" text, matching the
            // rule that an empty list means everyone.
            var kimler = Ozet(Izinliler(ayar, u.Takma), Dil.Al("herkes"));
            var item = new ListViewItem(new[]
            {
                u.GorunenAd, u.Yol, Dil.Al(u.Gorunur ? "görünür" : "gizli"), kimler,
            })
            { Tag = u };
            // Hidden apps stay in the list in grey, so they can be shown again.
            if (!u.Gorunur)
            {
                item.ForeColor = Color.Gray;
            }

            _uygulamalar.Items.Add(item);
        }

        // Only reports an empty catalogue; the list stays empty.
        if (_uygulamalar.Items.Count == 0)
        {
            _durum(Dil.Al("Yayınlanmış uygulama yok. \"Uygulama ekle\" ile başlayın."));
        }
    }

    // ------------------------------------------------------------------
    // Portal: dinliyor mu?
    // ------------------------------------------------------------------
    private bool PortalCalisiyorMu()
    {
        try
        {
            using var istemci = new TcpClient();
            return istemci.ConnectAsync("127.0.0.1", (int)_port.Value).Wait(700);
        }
        catch
        {
            return false;
        }
    }

    private void DurumuTazele()
    {
        // A single probe drives the label text, its colour, the button caption and the link.
        var acik = PortalCalisiyorMu();
        _portalDurumu.Text = Dil.Al(acik ? "●  Portal çalışıyor" : "○  Portal kapalı");
        _portalDurumu.ForeColor = acik ? Color.SeaGreen : Color.Gray;
        _acKapat.Text = Dil.Al(acik ? "Portalı kapat" : "Portalı aç");
        AdresiYaz();
    }

    /// <summary>Sunucunun dışarıdan nasıl göründüğünü sorar.</summary>
    private void DisAdresiBul()
    {
        // Asks DisAdres for the public address and blocks the UI thread until it answers. A null
        // result means no address was found.
        string? adres;
        try
        {
            Cursor = Cursors.WaitCursor;
            _durum(Dil.Al("Dış adres soruluyor…"));
            // Lets the wait cursor and status text paint before the blocking call.
            Application.DoEvents();

            adres = DisAdres.BulAsync().GetAwaiter().GetResult();
        }
        finally
        {
            // The cursor is restored even if BulAsync throws. In that case the exception leaves
            // the method and the box is not changed.
            Cursor = Cursors.Default;
        }

        if (adres is null)
        {
            MessageBox.Show(this,
                "Dış adres öğrenilemedi. Sunucu internete çıkamıyor olabilir.\r\n\r\n" +
                "Adresi elle yazabilirsiniz: modemin dış IP'si ya da bu sunucuya yönlendirilmiş alan adı.",
                "Dış adres", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _durum(Dil.Al("Dış adres öğrenilemedi."));
            return;
        }

        // Only the box changes here. The text now differs from _sunucuAdiYuklenen, so Kaydet will
        // write it and Tazele will not overwrite it.
        _sunucuAdi.Text = adres;
        AdresiYaz();
        _durum(Dil.Al("Dış adres: {0}", adres));

        // Dış adres, kapsam yalnız yerel ağdaysa işe yaramaz: güvenlik duvarı dışarıdan gelen istekleri geçirmez.
        if (!PortalDuvari.Duzelt(_kapsam.Text).Equals("any", StringComparison.OrdinalIgnoreCase))
        {
            // Asked only when the normalised scope is not "any". Saying yes changes only the box;
            // the firewall scope changes after the next save.
            const string soru = "Güvenlik duvarı şu an yalnız yerel ağa izin veriyor; bu haliyle dışarıdan bağlantı sessizce düşer.\r\n\r\n" +
                                "İzin verilen ağlar \"any\" yapılsın mı?";
            if (MessageBox.Show(this, soru, "Dışarıdan erişim", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Only the box changes here; Kaydet normalises it again through
                // PortalDuvari.Duzelt.
                _kapsam.Text = "any";
            }
        }
    }

    private void AdresiYaz()
    {
        var sunucu = _sunucuAdi.Text.Trim().Length > 0 ? _sunucuAdi.Text.Trim() : Environment.MachineName;
        _adresBaglantisi.Text = $"https://{sunucu}:{(int)_port.Value}/";
    }

    private void AcKapat()
    {
        // The direction comes from a live probe: if something answers on the port, the button
        // closes the portal, otherwise it opens it.
        var acilacak = !PortalCalisiyorMu();

        // Confirmation is asked only when opening with network-wide access. Closing the portal, or
        // opening it in local-only mode, goes ahead without asking.
        if (acilacak && _erisim.SelectedIndex == 0)
        {
            var soru = Dil.Al("Portal ağdaki bilgisayarlara açılacak: sunucuda {0} portu dinlenmeye başlar ve güvenlik duvarında yerel ağa izin verilir.\r\n\r\nDevam edilsin mi?", (int)_port.Value);
            if (MessageBox.Show(this, soru, "Portalı aç", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            _acKapat.Enabled = false;
            // Shows a temporary state, and DoEvents paints it before the blocking save, restart
            // and polling.
            _portalDurumu.Text = acilacak ? "Açılıyor…" : "Kapatılıyor…";
            _portalDurumu.ForeColor = Color.DimGray;
            Application.DoEvents();

            // The on/off flag is written together with every other field on the tab, so this
            // button also saves any pending edits.
            Kaydet(acilacak);
            ServisiYenidenBaslat(_durum);

            // Portalın dinlemeye başlaması zaman alır; beklenmezse başarısız sanılır.
            for (var i = 0; i < 10 && PortalCalisiyorMu() != acilacak; i++)
            {
                Thread.Sleep(500);
            }
        }
        finally
        {
            _acKapat.Enabled = true;
            Cursor = Cursors.Default;
            // Re-enables the button and refreshes the label even if the save or restart throws.
            DurumuTazele();
        }

        // One more probe after the refresh decides the message, so the status reflects the state
        // after polling.
        var acik = PortalCalisiyorMu();
        _durum(acik
            ? Dil.Al("Portal açık: {0}", _adresBaglantisi.Text)
            : Dil.Al(acilacak ? "Portal açılamadı; servis günlüğüne bakın." : "Portal kapatıldı."));
        if (acilacak && !acik)
        {
            // The log path is taken from VeriKlasoru in a fresh read of the settings file.
            var gunluk = Path.Combine(Ayarlar.Oku(_ayarYolu).VeriKlasoru, "servis.log");
            MessageBox.Show(this,
                $"Portal açılamadı.\r\n\r\nAyrıntı için servis günlüğüne bakın:\r\n{gunluk}",
                "Portal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void TarayicidaAc()
    {
        try
        {
            // UseShellExecute hands the https link to the system's default handler. Any failure is
            // reported on the status line instead of a dialog.
            Process.Start(new ProcessStartInfo { FileName = _adresBaglantisi.Text, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _durum(Dil.Al("Açılamadı: ") + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Uygulama işlemleri
    // ------------------------------------------------------------------
    private void UygulamaEkle(object? kaynak, EventArgs e)
    {
        // Passing null opens the dialog for a new app. Cancel, or OK with a null Sonuc, both leave
        // without writing.
        using var pencere = new UygulamaPenceresi(null);
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is not { } uygulama)
        {
            return;
        }

        // Yaz returns false with a message in sorun instead of throwing; the list is reloaded only
        // on success.
        if (!UygulamaKatalogu.Yaz(uygulama, out var sorun))
        {
            MessageBox.Show(this, sorun, "Uygulama eklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _durum(Dil.Al("Yayınlandı: {0} — portalda hemen görünür.", uygulama.GorunenAd));
        UygulamalariYukle();
    }

    private void UygulamaDuzenle(object? kaynak, EventArgs e)
    {
        // Does nothing without a selection. Both the Düzenle button and a double-click come here.
        if (Secili() is not { } mevcut)
        {
            return;
        }

        using var pencere = new UygulamaPenceresi(mevcut);
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is not { } uygulama)
        {
            return;
        }

        if (!UygulamaKatalogu.Yaz(uygulama, out var sorun))
        {
            MessageBox.Show(this, sorun, "Değiştirilemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _durum(Dil.Al("Güncellendi: {0}", uygulama.GorunenAd));
        UygulamalariYukle();
    }

    private void UygulamaCikar(object? kaynak, EventArgs e)
    {
        if (Secili() is not { } uygulama)
        {
            return;
        }

        // Removal is confirmed first and then done by the app's Takma, not its display name.
        var soru = Dil.Al("{0} yayından çıkarılsın mı?\r\n\r\nProgram silinmez; yalnızca portalda ve RemoteApp listesinde görünmez olur.", uygulama.GorunenAd);
        if (MessageBox.Show(this, soru, "Yayından çıkar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        if (!UygulamaKatalogu.Sil(uygulama.Takma, out var sorun))
        {
            MessageBox.Show(this, sorun, "Çıkarılamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _durum(Dil.Al("Yayından çıkarıldı: {0}", uygulama.GorunenAd));
        UygulamalariYukle();
    }

    private void GorunurlukDegistir(object? kaynak, EventArgs e)
    {
        if (Secili() is not { } uygulama)
        {
            return;
        }

        // The with expression builds a copy with only Gorunur flipped. The copy is written back,
        // and the list reload picks up the new state.
        var yeni = uygulama with { Gorunur = !uygulama.Gorunur };
        if (!UygulamaKatalogu.Yaz(yeni, out var sorun))
        {
            MessageBox.Show(this, sorun, "Değiştirilemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _durum(uygulama.GorunenAd + ": portalda " + (yeni.Gorunur ? "görünür" : "gizli"));
        UygulamalariYukle();
    }

    /// <summary>
    /// Uygulamayı hangi kişi ve gruplar görüyor.
    /// Liste boşsa KİMSE değil HERKES görür.
    /// </summary>
    private void YetkiDuzenle(object? kaynak, EventArgs e)
    {
        // Changes only WebYetkiler in a fresh read of the file and writes the file at once.
        // Unsaved edits elsewhere on the tab stay in their controls and are not included.
        if (Secili() is not { } uygulama)
        {
            return;
        }

        var ayar = Ayarlar.Oku(_ayarYolu);
        var simdiki = Izinliler(ayar, uygulama.Takma);

        using var pencere = new KisiSecPenceresi(
            Dil.Al("{0} — kimler görebilir", uygulama.GorunenAd),
            "Liste boşsa uygulamayı herkes görür. Grup seçmek kişi seçmekten iyi: yeni çalışanı gruba eklemek yetiyor, bu ekrana dönmek gerekmiyor.",
            simdiki,
            "Herkes görebilir");
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is not { } secilenler)
        {
            return;
        }

        try
        {
            // Removes the existing key with a case-insensitive match, so a stored "Calc" does not
            // stay next to a new "calc" entry for the same app.
            var anahtar = ayar.WebYetkiler.Keys
                .FirstOrDefault(k => k.Equals(uygulama.Takma, StringComparison.OrdinalIgnoreCase));
            if (anahtar is not null)
            {
                ayar.WebYetkiler.Remove(anahtar);
            }

            // An empty selection leaves no entry at all, which Izinliler and Ozet show as
            // everyone.
            if (secilenler.Length > 0)
            {
                ayar.WebYetkiler[uygulama.Takma] = secilenler;
            }

            ayar.Yaz(_ayarYolu);
            _durum(secilenler.Length == 0
                ? Dil.Al("{0}: herkes görebilir.", uygulama.GorunenAd)
                : Dil.Al("{0}: {1} kişi/grup görebilir.", uygulama.GorunenAd, secilenler.Length));
            UygulamalariYukle();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Yetki kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Case-insensitive lookup. With no match, FirstOrDefault returns a default pair whose Value is
    /// null, and callers treat null the same as an empty list.
    /// </summary>
    private static string[]? Izinliler(Ayarlar ayar, string takma)
    {
        return ayar.WebYetkiler
            .FirstOrDefault(y => y.Key.Equals(takma, StringComparison.OrdinalIgnoreCase)).Value;
    }

    private static string Ozet(IReadOnlyList<string>? liste, string bosMetin)
    {
        // Null and empty lists both return the caller's text for an empty list.
        if (liste is null || liste.Count == 0)
        {
            return bosMetin;
        }

        // Uzunca listeler sütun genişliğini taşırmasın.
        return liste.Count > 3
            ? string.Join(", ", liste.Take(3)) + $" (+{liste.Count - 3})"
            : string.Join(", ", liste);
    }

    // ------------------------------------------------------------------
    // İç geçit servisi
    // ------------------------------------------------------------------
    private void TarayiciDurumunuTazele()
    {
        // Shows one of three states: running (green), installed but stopped (red, with the repair
        // button) and not installed (red, without the button). Calls that throw clear the label
        // and hide the button.
        bool kurulu, acik;
        try
        {
            kurulu = GecitServisi.Kurulu;
            // Calisiyor is checked only when the bridge is installed.
            acik = kurulu && GecitServisi.Calisiyor;
        }
        catch (Exception)
        {
            // Servis denetimi hata verirse boş göster.
            _tarayiciDurumu.Text = "";
            _tarayiciOnar.Visible = false;
            return;
        }

        if (acik)
        {
            _tarayiciDurumu.Text = Dil.Al("●  Tarayıcıda çalıştırma hazır");
            _tarayiciDurumu.ForeColor = Color.SeaGreen;
            _tarayiciOnar.Visible = false;
            return;
        }

        _tarayiciDurumu.ForeColor = Color.Firebrick;
        _tarayiciOnar.Visible = kurulu;
        _tarayiciDurumu.Text = Dil.Al(kurulu
            ? "○  Tarayıcıda çalıştırma durdu — uygulamalar açılmaz"
            : "○  Tarayıcıda çalıştırma kurulu değil — EldaTia-Kurulum.exe ile kurun");
    }

    /// <summary>
    /// Starts the bridge through GecitServisi.Baslat with the UI blocked and the button disabled.
    /// The finally block refreshes the status line whether or not Baslat throws.
    /// </summary>
    private void TarayiciyiOnar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            _tarayiciOnar.Enabled = false;
            _durum(Dil.Al("Tarayıcıda çalıştırma başlatılıyor…"));
            Application.DoEvents();
            GecitServisi.Baslat(_durum);
        }
        finally
        {
            _tarayiciOnar.Enabled = true;
            Cursor = Cursors.Default;
            TarayiciDurumunuTazele();
        }

        // Calisiyor is read again to report the result.
        _durum(Dil.Al(GecitServisi.Calisiyor ? "Tarayıcıda çalıştırma hazır." : "Başlatılamadı. Ayrıntı için: EldaTia-Kurulum.exe /denetim"));
    }

    // ------------------------------------------------------------------
    // Marka
    // ------------------------------------------------------------------
    private void MarkaKutusu(FlowLayoutPanel kok)
    {
        // A read-only TextBox otherwise takes the grey control colour; Window makes it match the
        // other boxes.
        _logo.BackColor = SystemColors.Window;

        var kutu = Kutu(
            "Marka",
            Satir("Arayüz dili:", _arayuzDili),
            Bosluk(),
            Satir("Firma adı:", _firmaAdi),
            Satir("Logo:", _logo),
            Dugmeler(Dugme("Logo seç…", (_, _) => LogoSec()), Dugme("Logoyu kaldır", (_, _) => LogoKaldir())),
            _logoDurumu,
            Aciklama(
                "Arayüz dili yalnızca BU konsolu etkiler; seçtikten sonra \"Ayarları kaydet\" deyip konsolu kapatıp yeniden açın.\r\n\r\n" +
                "Portalın dili buradan gelmiyor: her kullanıcı kendi tarayıcısının diline göre görüyor (Türkçe tarayıcı Türkçe, İngilizce tarayıcı İngilizce). Tarayıcı desteklenmeyen bir dil isterse buradaki seçim yedek olarak kullanılır.\r\n\r\n" +
                "Firma adı portalın giriş ve uygulama sayfalarında, authenticator uygulamasında, SMS ve e-posta iletilerinde görünür.\r\n\r\n" +
                "Logo seçilirse portalda logo ve firma adı birlikte görünür. Dosya sayfanın içine gömülür (portal dış kaynaktan hiçbir şey çekmez; terminal sunucular sık sık internete kapalı), bu yüzden en çok 512 KB olabilir. PNG, JPG, GIF, WEBP ve SVG kullanılır.\r\n\r\n" +
                "DİKKAT: firma adı, authenticator uygulamasında kaydın yanında yazan addır. Adı değiştirirseniz ESKİ kayıtların etiketi telefonlarda eski adıyla kalır; kodlar çalışmaya devam eder."));

        // Added to the root panel that Kur passes in, so it sits wherever Kur calls this.
        kok.Controls.Add(kutu);
    }

    private void LogoSec()
    {
        // CheckFileExists makes the dialog accept only existing files.
        using var pencere = new OpenFileDialog
        {
            Title = Dil.Al("Logo seç"),
            Filter = Dil.Al("Resim (*.png;*.jpg;*.jpeg;*.gif;*.webp;*.svg)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.svg"),
            CheckFileExists = true,
        };
        if (pencere.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Marka.Sorun returns null for a usable file and a message otherwise. A rejected file
        // leaves the previous path in place.
        var sorun = Marka.Sorun(pencere.FileName);
        if (sorun is not null)
        {
            MessageBox.Show(this, Dil.Al(sorun), Dil.Al("Logo"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only the box changes here; the logo reaches the file on the next save.
        _logo.Text = pencere.FileName;
        LogoDurumunuYaz();
        _durum(Dil.Al("Logo seçildi. \"Ayarları kaydet\" demeyi unutmayın."));
    }

    private void LogoKaldir()
    {
        // An empty path is saved as no logo.
        _logo.Text = "";
        LogoDurumunuYaz();
        _durum(Dil.Al("Logo kaldırıldı. \"Ayarları kaydet\" demeyi unutmayın."));
    }

    private void LogoDurumunuYaz()
    {
        // The file is checked again on every call, so a logo deleted after saving shows red on the
        // next load.
        var dosya = _logo.Text.Trim();
        if (dosya.Length == 0)
        {
            _logoDurumu.Text = Dil.Al("Logo yok — portalda firma adı yazıyor.");
            _logoDurumu.ForeColor = Color.Gray;
            return;
        }

        var sorun = Marka.Sorun(dosya);
        if (sorun is not null)
        {
            _logoDurumu.Text = Dil.Al(sorun);
            _logoDurumu.ForeColor = Color.Firebrick;
            return;
        }

        _logoDurumu.Text = Dil.Al("Logo hazır.");
        _logoDurumu.ForeColor = Color.SeaGreen;
    }

    // ------------------------------------------------------------------
    // İkinci adım
    // ------------------------------------------------------------------
    private void IkinciAdimiTazele()
    {
        // Enables the people picker only in mode 1 and sets the summary line for the current mode.
        var kapsamVar = _ikinciAdim.SelectedIndex == 1;
        _kimler.Enabled = kapsamVar;

        if (kapsamVar)
        {
            // For example, with four entries the line reads "a, b, c (+1)" in green. With none it
            // shows the empty text in red, because in mode 1 an empty list forces nobody.
            _kimlerOzet.Text = Ozet(_ikinciAdimKimler, Dil.Al("Henüz kimse seçilmedi"));
            _kimlerOzet.ForeColor = _ikinciAdimKimler.Length == 0 ? Color.Firebrick : Color.SeaGreen;
        }
        else
        {
            _kimlerOzet.Text = _ikinciAdim.SelectedIndex == 2
                ? Dil.Al("Portala giren herkes")
                : Dil.Al("Yalnız kaydı olanlar — kimse zorlanmıyor");
            _kimlerOzet.ForeColor = Color.Gray;
        }

        // Warnings are checked only in modes 1 and 2, where a required second step could silently
        // not apply.
        UyariyiYaz(_ikinciAdim.SelectedIndex != 0);
    }

    /// <summary>
    /// Acil durum anahtarı ya da muaf hesaplar ikinci adımı sessizce devre dışı bırakıyorsa
    /// bunu gösterir. Yalnız uyarır; hiçbir ayarı değiştirmez.
    /// </summary>
    private void UyariyiYaz(bool kapsamVar)
    {
        // Reads the file each time, so the warning reflects the saved state, not unsaved edits on
        // the tab.
        if (!kapsamVar)
        {
            _ikinciAdimUyari.Text = "";
            return;
        }

        try
        {
            var ayar = Ayarlar.Oku(_ayarYolu);
            // Either the file flag or the registry check alone is enough to show the
            // emergency-switch warning.
            if (ayar.Devredisi || Kurtarma.KayitDefterindenKapatilmis())
            {
                _ikinciAdimUyari.Text = Dil.Al(
                    "DİKKAT: acil durum anahtarı açık — ürün ikinci adımı HİÇ sormuyor. Kapatmak için ayarlar.json içindeki \"devredisi\" değerini false yapın ya da kayıt defterindeki HKLM\\SOFTWARE\\SolroVex\\EvleBex > Devredisi değerini 0 yapın.");
                return;
            }

            // Blank or whitespace entries are dropped before deciding whether any exempt accounts
            // exist.
            var muaflar = ayar.MuafHesaplar.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
            _ikinciAdimUyari.Text = muaflar.Length == 0
                ? ""
                : Dil.Al("Muaf hesaplara ikinci adım hiçbir kipte sorulmaz: {0}. Kendi hesabınızla denerken bunu unutmayın; liste ayarlar.json > muaf_hesaplar içinde.", string.Join(", ", muaflar));
        }
        catch
        {
            // A failed read or registry check clears the warning instead of showing an error.
            _ikinciAdimUyari.Text = "";
        }
    }

    // ------------------------------------------------------------------
    // Uzak masaüstü bilgisayarları: kurgu
    // ------------------------------------------------------------------
    private void MakineleriGoster(Dictionary<string, string>? esleme, Dictionary<string, string>? macler = null)
    {
        // A null macler keeps the current _macler, so a call with only a new mapping keeps the MAC
        // edits. Rows are sorted by person, ignoring case, and each row's MAC is looked up by its
        // machine name.
        _macler = macler ?? _macler;
        _makineler.BeginUpdate();
        _makineler.Items.Clear();
        foreach (var (kisi, makine) in (esleme ?? new Dictionary<string, string>()).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            _makineler.Items.Add(new ListViewItem(new[] { kisi, makine, MacOku(makine) }));
        }

        _makineler.EndUpdate();
        MakineOzetiTazele();
    }

    private void MakineOzetiTazele()
    {
        // The summary depends only on the row count.
        var n = _makineler.Items.Count;
        _makineOzet.Text = n == 0
            ? Dil.Al("Liste boş: bütün uygulamalar bu sunucuda açılıyor.")
            : Dil.Al("{0} satır: bu kişiler kendi bilgisayarlarında çalışıyor.", n);
        _makineOzet.ForeColor = n == 0 ? Color.Gray : Color.SeaGreen;
    }

    /// <summary>Bilgisayara MAC kaydedilmişse onu, yoksa boş metin döndürür.</summary>
    private string MacOku(string makine)
    {
        // Compares trimmed names ignoring case, so " PC1 " matches "pc1" even when the stored key
        // has spaces that a plain lookup would miss.
        foreach (var (anahtar, mac) in _macler)
        {
            if (anahtar.Trim().Equals(makine.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return mac;
            }
        }

        return "";
    }

    private void MakineEkle()
    {
        // Three nulls open an empty dialog. If the dialog returns no person or no machine, nothing
        // changes.
        using var pencere = new MakinePenceresi(null, null, null);
        if (pencere.ShowDialog(FindForm()) != DialogResult.OK || pencere.Kisi is null || pencere.Makine is null)
        {
            return;
        }

        // The MAC is stored before any row is written, so MacOku inside MakineYaz sees the new
        // value.
        MacYaz(pencere.Makine, pencere.Mac);

        // Birden çok kişi seçildiyse her birine aynı bilgisayar yazılır.
        var kisiler = pencere.Coklu.Length > 0 ? pencere.Coklu : new[] { pencere.Kisi };
        foreach (var kisi in kisiler)
        {
            MakineYaz(kisi, pencere.Makine);
        }

        MakineOzetiTazele();
    }

    private void MakineDuzenle()
    {
        if (_makineler.SelectedItems.Count == 0)
        {
            return;
        }

        var item = _makineler.SelectedItems[0];
        // The dialog opens with the row's person, machine and MAC columns.
        using var pencere = new MakinePenceresi(item.Text, item.SubItems[1].Text, item.SubItems[2].Text);
        if (pencere.ShowDialog(FindForm()) != DialogResult.OK || pencere.Kisi is null || pencere.Makine is null)
        {
            return;
        }

        MacYaz(pencere.Makine, pencere.Mac);

        // Anahtar kişi olduğu için ad değişince eski satır da silinmeli.
        item.Remove();
        // If the new person already has another row, MakineYaz updates that row instead of adding
        // a second one.
        MakineYaz(pencere.Kisi, pencere.Makine);
        MakineOzetiTazele();
    }

    /// <summary>
    /// MAC bilgisayar başınadır, satır başına değil: kişi EKLENDİĞİNDE MakineYaz haritadakini okuyor
    /// ve o haritada bilgisayarın ESKİ değeri duruyordu — MAC kaydı sessizce eskisine dönerdi.
    /// </summary>
    private void MacYaz(string makine, string? mac)
    {
        // A blank or null MAC removes the machine's entry, and the MAC column is cleared on every
        // row for that machine.
        var anahtar = makine.Trim();
        var yeni = (mac ?? "").Trim();
        if (yeni.Length == 0)
        {
            _macler.Remove(anahtar);
        }
        else
        {
            _macler[anahtar] = yeni;
        }

        // Aynı bilgisayarı gösteren satırların MAC sütunu da güncellensin.
        foreach (ListViewItem o in _makineler.Items)
        {
            // Matches trimmed names ignoring case, so every row for one machine shows the same
            // MAC.
            if (o.SubItems[1].Text.Trim().Equals(anahtar, StringComparison.OrdinalIgnoreCase))
            {
                o.SubItems[2].Text = yeni;
            }
        }
    }

    /// <summary>
    /// Removes only the selected row. The machine's _macler entry stays, but Kaydet saves MACs only
    /// from rows, so it is dropped unless another row uses that machine.
    /// </summary>
    private void MakineKaldir()
    {
        if (_makineler.SelectedItems.Count == 0)
        {
            return;
        }

        _makineler.SelectedItems[0].Remove();
        MakineOzetiTazele();
    }

    /// <summary>
    /// Keeps one row per person, ignoring case. Kaydet's ToDictionary on the person column relies
    /// on this, because duplicate keys would throw.
    /// </summary>
    private void MakineYaz(string kisi, string makine)
    {
        foreach (ListViewItem o in _makineler.Items)
        {
            if (o.Text.Equals(kisi, StringComparison.OrdinalIgnoreCase))
            {
                o.SubItems[1].Text = makine;
                o.SubItems[2].Text = MacOku(makine);
                return;
            }
        }

        _makineler.Items.Add(new ListViewItem(new[] { kisi, makine, MacOku(makine) }));
    }

    /// <summary>
    /// Updates only the working list and the summary. The file changes on the next save, which is
    /// why the status line tells the user to save.
    /// </summary>
    private void KimlerDuzenle(object? kaynak, EventArgs e)
    {
        using var pencere = new KisiSecPenceresi(
            "İkinci adım — kimlerde zorunlu",
            "Seçilen kişi, portala girerken authenticator kaydı yoksa önce kendi kaydını açar; kodu doğrulayana kadar uygulama listesini göremez. Liste boşsa kimse zorlanmaz.",
            _ikinciAdimKimler,
            null);
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is not { } secilenler)
        {
            return;
        }

        _ikinciAdimKimler = secilenler;
        IkinciAdimiTazele();
        _durum(secilenler.Length == 0
            ? "İkinci adım: kimse seçilmedi. \"Ayarları kaydet\" demeyi unutmayın."
            : Dil.Al("İkinci adım {0} kişi/gruba bağlandı. \"Ayarları kaydet\" demeyi unutmayın.", secilenler.Length));
    }

    /// <summary>
    /// Opens the user store for each reload and disposes it at the end. A disabled user shows
    /// "kapalı" even when set up; otherwise the user shows "hazır" or "kurulum bekliyor".
    /// </summary>
    private void KayitlilariYukle()
    {
        _kayitlilar.Items.Clear();
        try
        {
            using var depo = KullaniciDeposu.Ac(Ayarlar.Oku(_ayarYolu));
            foreach (var kullanici in depo.Hepsi())
            {
                var durum = Dil.Al(kullanici.DevreDisi ? "kapalı" : kullanici.Kurulu ? "hazır" : "kurulum bekliyor");
                var item = new ListViewItem(new[]
                {
                    kullanici.Ad,
                    Kullanici.YontemAdi(kullanici.Yontem),
                    durum,
                    kullanici.SonGiris?.ToString("dd.MM.yyyy HH:mm") ?? "—",
                });
                if (!kullanici.Kurulu || kullanici.DevreDisi)
                {
                    item.ForeColor = Color.Gray;
                }

                _kayitlilar.Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // Read failures go to the status line. Rows added before the failure stay in the list.
            _durum(Dil.Al("Kayıtlı kullanıcılar okunamadı: ") + ex.Message);
        }
    }

    /// <summary>
    /// Deletes the store record for the user name in the selected row's first column, after a
    /// confirmation, then reloads the list.
    /// </summary>
    private void KaydiSifirla(object? kaynak, EventArgs e)
    {
        if (_kayitlilar.SelectedItems.Count == 0)
        {
            _durum(Dil.Al("Önce listeden bir kullanıcı seçin."));
            return;
        }

        var ad = _kayitlilar.SelectedItems[0].Text;
        var soru = Dil.Al(
            "{0} kullanıcısının ikinci adım kaydı silinsin mi?\r\n\r\n" +
            "Telefonundaki kayıt geçersiz olur. Kapsamdaysa bir sonraki girişinde yeni QR görür ve kaydını yeniden açar; kapsam dışındaysa ikinci adım ona artık sorulmaz.",
            ad);
        if (MessageBox.Show(this, soru, "Kaydı sıfırla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            using var depo = KullaniciDeposu.Ac(Ayarlar.Oku(_ayarYolu));
            // Takes effect at once, without the save button.
            depo.Sil(ad);
            _durum(Dil.Al("{0}: ikinci adım kaydı silindi.", ad));
            KayitlilariYukle();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Silinemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Null when nothing is selected or the Tag is not an Uygulama; every app action starts by
    /// checking this.
    /// </summary>
    private Uygulama? Secili()
        => _uygulamalar.SelectedItems.Count > 0 ? _uygulamalar.SelectedItems[0].Tag as Uygulama : null;

    /// <summary>
    /// Saves by reading the file again and overwriting only the fields this tab owns, so settings
    /// kept in the file that this tab does not show are carried over. With a value, `acik` also
    /// sets the portal on/off flag; with null, the saved flag stays as it was. Returns whether the
    /// file was written.
    /// </summary>
    private bool Kaydet(bool? acik = null)
    {
        if (!_yuklendi)
        {
            // Okunamamış ayarların üzerine yazmak, dosyadaki diğer her şeyi silerdi.
            MessageBox.Show(this,
                "Ayarlar tam yüklenemedi; kaydetmek mevcut ayarları bozardı.\r\n\r\nKonsolu kapatıp yeniden açın. Sürmesi durumunda ayarlar.json dosyasını yöneticinize gösterin.",
                "Kaydedilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        try
        {
            // Reads a fresh copy each time, so settings that another tab saved since Yukle are
            // kept.
            var a = Ayarlar.Oku(_ayarYolu);
            if (acik is { } secim)
            {
                a.WebAcik = secim;
            }

            a.WebPort = (int)_port.Value;
            a.WebAdres = _erisim.SelectedIndex == 1 ? "yerel" : "hepsi";
            a.WebOturumDakika = (int)_oturumDakika.Value;
            // The scope is stored in normalised form, the same form DisAdresiBul compares with
            // "any".
            a.WebKapsam = PortalDuvari.Duzelt(_kapsam.Text);

            a.DilKodu = _arayuzDili.SelectedIndex switch { 1 => "tr", 2 => "en", _ => "otomatik" };
            // A blank company name keeps the stored value instead of clearing it.
            a.Yayinci = _firmaAdi.Text.Trim().Length > 0 ? _firmaAdi.Text.Trim() : a.Yayinci;
            a.WebLogo = _logo.Text.Trim();

            a.WebTarayici = _tarayici.Checked;
            a.WebYeniSekme = _yeniSekme.Checked;
            a.WebSekmeKapaninca = _sekmeKapaninca.Checked;
            a.WebDosyaIndir = _dosyaIndir.Checked;

            a.WebIkinciAdim = _ikinciAdim.SelectedIndex switch
            {
                1 => "secili",
                2 => "zorunlu",
                _ => "kayitliysa",
            };
            a.WebIkinciAdimKimler = _ikinciAdimKimler;

            // One entry per row, keyed by person and ignoring case. The one-row-per-person rule in
            // MakineYaz keeps the keys unique.
            a.WebMakineler = _makineler.Items.Cast<ListViewItem>()
                .ToDictionary(o => o.Text, o => o.SubItems[1].Text, StringComparer.OrdinalIgnoreCase);

            // Builds the MAC map from the rows. Rows with an empty MAC are skipped, the rest are
            // grouped by trimmed machine name, and the first row's value wins. MacYaz keeps all
            // rows of one machine equal, so the choice normally does not matter.
            a.WebMakineMac = _makineler.Items.Cast<ListViewItem>()
                .Where(o => o.SubItems[2].Text.Trim().Length > 0)
                .GroupBy(o => o.SubItems[1].Text.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(p => p.Key, p => p.First().SubItems[2].Text.Trim(), StringComparer.OrdinalIgnoreCase);

            a.WebAgGecidi = _agGecidi.Text.Trim();

            // The shared boxes are written only when edited since the last load, so a value saved
            // from the other tab is not overwritten by a stale copy.
            if (_sunucuAdi.Text != _sunucuAdiYuklenen)
            {
                a.WebSunucuAdi = _sunucuAdi.Text.Trim();
            }

            if (_sertifika.Text != _sertifikaYuklenen)
            {
                // Spaces are removed, so a thumbprint pasted as "AB CD EF" is stored as "ABCDEF".
                a.WebSertifika = _sertifika.Text.Replace(" ", "").Trim();
            }

            a.Yaz(_ayarYolu);
            // The boxes show what was actually stored, and both baselines move to it, so the next
            // Tazele and Kaydet treat the boxes as unedited.
            _sunucuAdi.Text = a.WebSunucuAdi;
            _sertifika.Text = a.WebSertifika;
            _sunucuAdiYuklenen = _sunucuAdi.Text;
            _sertifikaYuklenen = _sertifika.Text;
            return true;
        }
        catch (Exception ex)
        {
            // On failure the baselines are not moved, so the edited boxes still count as edited on
            // the next attempt.
            MessageBox.Show(this, ex.Message, "Kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Portal ayarlarının etkin olması için servisi durdurup yeniden başlatır.</summary>
    internal static void ServisiYenidenBaslat(Action<string> durum)
    {
        // Runs net stop and then net start for the product's service, waiting up to 30 seconds for
        // each. Exit codes are not read. If launching either command throws, the message goes to
        // durum and the loop stops, so start is not tried after a failed stop.
        foreach (var komut in new[] { $"stop {Urun.ServisAdi}", $"start {Urun.ServisAdi}" })
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "net.exe"),
                    Arguments = komut,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                p?.WaitForExit(30000);
            }
            catch (Exception ex)
            {
                durum(Dil.Al("Servis yeniden başlatılamadı: ") + ex.Message);
                break;
            }
        }
    }
}
