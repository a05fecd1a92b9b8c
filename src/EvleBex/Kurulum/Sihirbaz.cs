/*
 * Walks the user through a fixed sequence of wizard pages that collect install options, then runs
 * the installer on a background thread and streams its output into a log box. The page order in
 * _adimlar drives navigation: Ileri validates the current page, the summary page starts the
 * install, and the last page shows the log. The option controls are fields created once, so each
 * page rebuild reuses the same instances and their values carry between pages. _kurulumBasladi and
 * _kuruldu decide which buttons work and whether the window may close. Bitir is marshalled back to
 * the UI thread when the installer returns, success or failure.
 */
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace EvleBex.Kurulum;

/// <summary>
/// Önyüz olmayan eski kurulum gibi, Windows ekranından da kurmayı sağlar (EldaTia.Kurulum.exe, argümansız).
///   Karşılama → Kurulum yeri → Ağ ayarları → Lisans → Özet → (Kurul) → Tamam
/// </summary>
internal sealed class Sihirbaz : Form
{
    /// <summary>
    /// Also restored in Bitir on success, after a failed run may have turned the header red.
    /// </summary>
    static readonly Color Vurgu = Color.FromArgb(13, 148, 136);

    /// <summary>
    /// Index into _adimlar of the page being shown, kept in step by Goster.
    /// </summary>
    int _adim;
    bool _kuruldu;     // Kurulum bitti, başarısız dahil: artık çıkılabilir
    /// <summary>
    /// Set just before the log page is shown, and from then on it disables Back, hides Cancel and
    /// blocks closing until _kuruldu is also true.
    /// </summary>
    bool _kurulumBasladi;

    /// <summary>
    /// Each page factory is called again on every visit, so pages are rebuilt rather than cached.
    /// </summary>
    readonly (string baslik, string alt, Func<Control> ekran)[] _adimlar;

    readonly Label _baslik = new()
    {
        Dock = DockStyle.Top, Height = 64, Padding = new Padding(24, 16, 24, 0),
        Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Vurgu
    };

    readonly Label _altBaslik = new()
    {
        Dock = DockStyle.Top, Height = 24, Padding = new Padding(26, 0, 24, 0),
        ForeColor = Color.Gray
    };

    readonly Panel _govde = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 8) };

    readonly Button _geri = new() { Text = "◀ Geri", Width = 100, Height = 34, FlatStyle = FlatStyle.System };
    readonly Button _ileri = new() { Text = "İleri ▶", Width = 120, Height = 34, FlatStyle = FlatStyle.System };
    readonly Button _iptal = new() { Text = "İptal", Width = 100, Height = 34, FlatStyle = FlatStyle.System };

    // ── seçenekler (sihirbaz boyunca sayfalar arasında kalır)
    readonly TextBox _hedef = new() { Width = 380 };
    readonly TextBox _veri = new() { Width = 380 };
    /// <summary>
    /// Allowed range is 1 to 65535, starting at 8443.
    /// </summary>
    readonly NumericUpDown _port = new()
    {
        Minimum = 1, Maximum = 65535, Value = 8443, Width = 110, ThousandsSeparator = false
    };
    readonly TextBox _sunucuAdi = new()
    {
        Width = 380, PlaceholderText = "portal.firmaadi.com  ya da  dış IP (boş bırakılabilir)"
    };
    readonly ComboBox _kapsam = new() { Width = 380, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _anahtar = new()
    {
        Width = 380, PlaceholderText = "TSG-…  (boş bırakılırsa 14 günlük deneme)"
    };
    /// <summary>
    /// This box is itself the whole body of the last page, so Ekle can write to it while that page
    /// is shown.
    /// </summary>
    readonly TextBox _gunluk = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = Color.White, Dock = DockStyle.Fill
    };

    public Sihirbaz()
    {
        Text = "EvleBex Web Kurulumu";
        Width = 680;
        Height = 580;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.75f);
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }

        _hedef.Text = Ortak.VarsayilanHedef;
        _veri.Text = Ortak.VarsayilanVeri;
        // Entry order matters: index 1 is read as local-subnet-only in both OzetSayfasi and Kur.
        _kapsam.Items.AddRange(new object[] { "Her yerden girilebilsin (önerilen)", "Yalnız yerel ağ" });
        _kapsam.SelectedIndex = 0;

        // Dogrula checks steps 1 and 2 by index, and Goster and Ileri treat the last two entries
        // as the summary and install pages, so reordering these entries changes validation and the
        // point where installing starts.
        _adimlar =
        [
            ("EvleBex Web Kurulumu", "Kuruluma hoş geldiniz", KarsilamaSayfasi),
            ("Kurulum Yeri", "Program ve veri nereye kurulsun?", KlasorSayfasi),
            ("Ağ Ayarları", "Portal hangi porttan ve adresle yayınlansın?", AgSayfasi),
            ("Lisans", "Lisans anahtarı (isteğe bağlı)", LisansSayfasi),
            ("Özet", "Kurulumdan önce son kontrol", OzetSayfasi),
            ("Kuruluyor", "Lütfen bekleyin", KurulumSayfasi)
        ];

        // The frame must exist before Goster sets the button state for step 0.
        KurCerceve();
        Goster(0);
    }

    /// <summary>Sayfalar boyunca sabit duran kabuk: üst başlık, gövde, alt düğmeler.</summary>
    void KurCerceve()
    {
        var altCubuk = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(24, 10, 24, 10) };
        var sag = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, AutoSize = true
        };
        _geri.Click += (_, _) => Geri();
        _ileri.Click += (_, _) => Ileri();
        _iptal.Click += (_, _) => Close();
        sag.Controls.Add(_geri);
        sag.Controls.Add(_ileri);
        var sol = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true };
        sol.Controls.Add(_iptal);
        altCubuk.Controls.Add(sag);
        altCubuk.Controls.Add(sol);

        var ayrac = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(230, 230, 230) };

        // Docked controls added later are laid out first, so the header ends up at the very top,
        // the button bar at the very bottom, and the body, added first, fills what remains.
        Controls.Add(_govde);
        Controls.Add(ayrac);
        Controls.Add(altCubuk);
        Controls.Add(_altBaslik);
        Controls.Add(_baslik);
    }

    void Goster(int adim)
    {
        _adim = adim;
        var (baslik, alt, ekran) = _adimlar[adim];
        _baslik.Text = baslik;
        _altBaslik.Text = alt;

        // Clear detaches the previous page without disposing it, so the shared option controls can
        // be added again on the next visit.
        _govde.Controls.Clear();
        _govde.Controls.Add(ekran());

        _geri.Enabled = adim > 0 && !_kurulumBasladi;
        _iptal.Visible = !_kurulumBasladi;

        var son = adim == _adimlar.Length - 1;
        var ozet = adim == _adimlar.Length - 2;
        // The summary page labels the button "Kur"; on the log page it shows "…" while the install
        // is running and "Kapat" once it has finished.
        _ileri.Text = ozet ? "Kur ▶" : son ? (_kuruldu ? "Kapat" : "…") : "İleri ▶";
        _ileri.Enabled = !son || _kuruldu;
    }

    void Geri()
    {
        if (_adim > 0 && !_kurulumBasladi) Goster(_adim - 1);
    }

    void Ileri()
    {
        // On the log page, Next does nothing until the install finishes and then closes the
        // window.
        if (_adim == _adimlar.Length - 1) { if (_kuruldu) Close(); return; }
        if (!Dogrula(_adim)) return;
        // Kur switches to the log page itself, and it stays on the summary if the user is not an
        // administrator.
        if (_adim == _adimlar.Length - 2) { Kur(); return; }
        Goster(_adim + 1);
    }

    /// <summary>Bir sonraki sayfaya geçmeden önce alanları denetler; geçerli değilse olduğu yerde kalır.</summary>
    bool Dogrula(int adim)
    {
        if (adim == 1)
        {
            if (_hedef.Text.Trim().Length == 0 || _veri.Text.Trim().Length == 0)
            {
                Uyar("Kurulum ve veri klasörlerini boş bırakmayın.");
                return false;
            }
        }
        else if (adim == 2)
        {
            var ad = _sunucuAdi.Text.Trim();
            // An empty name is allowed and skips the DNS check entirely.
            if (ad.Length > 0 && !AdCozuluyorMu(ad))
            {
                // Hata değil: dış adres DNS'e bu makineden çözülmüyor olabilir (ör. kayıt yeni açıldı).
                if (MessageBox.Show(this,
                        $"\"{ad}\" şu an DNS'te çözülmüyor.\r\n\r\nYazım hatası olabilir mi? Kaydı sonra açacaksanız devam edebilirsiniz.\r\n\r\nDevam edilsin mi?",
                        "Sunucu adı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
            }
        }
        // Steps other than 1 and 2 have nothing to validate.
        return true;
    }

    void Uyar(string mesaj) => MessageBox.Show(this, mesaj, "Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // ── sayfalar (kendi denetimlerini kurar, her gezinmede yeniden kurulur) ───────────────────

    Control KarsilamaSayfasi() => YaziBlok("""
        Bu sihirbaz EvleBex Web portalını bu sunucuya kurar.

        Sırasıyla kurulum yerini, portal portunu ve dışarıdan erişim adresini soracak; sonra kurulumu yapacak.

        RD Web geçidi (Myrtille) ve gereken IIS bileşenleri kurulum sırasında kendiliğinden hazırlanır; ayrıca bir şey kurmanıza gerek yok.

        Başlamak için İleri'ye basın.
        """);

    /// <summary>
    /// KlasorSatiri re-parents _hedef and _veri into a new row each time this page is built.
    /// </summary>
    Control KlasorSayfasi()
    {
        var tablo = YeniDuzen();
        tablo.Controls.Add(Etiket("Kurulum klasörü:"), 0, 0);
        tablo.Controls.Add(KlasorSatiri(_hedef), 1, 0);
        tablo.Controls.Add(Etiket("Veri klasörü:"), 0, 1);
        tablo.Controls.Add(KlasorSatiri(_veri), 1, 1);
        tablo.Controls.Add(
            Aciklama("Program dosyaları kurulum klasörüne, kullanıcı kayıtları ve ayarlar veri klasörüne yazılır. Veri klasörü yalnızca yönetici ve SYSTEM tarafından okunur."),
            1, 2);
        return tablo;
    }

    Control AgSayfasi()
    {
        var tablo = YeniDuzen();
        tablo.Controls.Add(Etiket("Portal portu:"), 0, 0);
        tablo.Controls.Add(_port, 1, 0);
        tablo.Controls.Add(Etiket("Sunucu adı (dış adres):"), 0, 1);
        tablo.Controls.Add(_sunucuAdi, 1, 1);
        tablo.Controls.Add(Etiket("Kimler girebilsin:"), 0, 2);
        tablo.Controls.Add(_kapsam, 1, 2);
        tablo.Controls.Add(
            Aciklama("""
                Port: portal bu porttan HTTPS ile yayınlanır (varsayılan 8443). EvleBex ile aynı makinedeyse değiştirin.

                Sunucu adı: kullanıcılar portala hangi adresle girecekse o. Ücretsiz SSL sertifikası bu ada alınır. Boş bırakırsanız kurulum dış adresi kendisi bulmaya çalışır; sonradan yönetim konsolundan da girebilirsiniz.

                Kimler girebilsin: "Her yerden" dışarıya açar; "Yalnız yerel ağ" yalnızca aynı ağdan gelenlere izin verir.
                """),
            1, 3);
        return tablo;
    }

    Control LisansSayfasi()
    {
        var tablo = YeniDuzen();
        tablo.Controls.Add(Etiket("Lisans anahtarı:"), 0, 0);
        tablo.Controls.Add(_anahtar, 1, 0);
        tablo.Controls.Add(
            Aciklama("""
                Anahtarı boş bırakabilirsiniz: kurulum 14 günlük deneme ile başlar, anahtar sonradan yönetim konsolunun Lisans sekmesinden girilebilir.

                EvleBex anahtarı bu ürünü açmaz; EvleBex Web anahtarı gereklidir (ürün kodu: eldatia).
                """),
            1, 1);
        return tablo;
    }

    Control OzetSayfasi()
    {
        var satirlar =
            $"""
            Aşağıdaki ayarlarla kurulacak. "Kur"a basın:

                Kurulum klasörü : {_hedef.Text.Trim()}
                Veri klasörü    : {_veri.Text.Trim()}
                Portal portu    : {(int)_port.Value}
                Sunucu adı      : {(_sunucuAdi.Text.Trim().Length > 0 ? _sunucuAdi.Text.Trim() : "(kurulum bulacak)")}
                Erişim          : {(_kapsam.SelectedIndex == 1 ? "Yalnız yerel ağ" : "Her yerden")}
                Lisans          : {(_anahtar.Text.Trim().Length > 0 ? "anahtar girildi" : "14 günlük deneme")}

            Kurulum sırasında portal servisi kısa süre durur; varsa mevcut kullanıcı kayıtları ve ayarlar korunur.
            """;
        return YaziBlok(satirlar);
    }

    /// <summary>
    /// The page returns the same log control every time, so its text survives if Goster is called
    /// again.
    /// </summary>
    Control KurulumSayfasi() => _gunluk;

    // ── kurulum ────────────────────────────────────────────────────────────────────────────────

    void Kur()
    {
        // The admin check runs before any state changes, so the user can fix it and press Kur
        // again.
        if (!Ortak.YoneticiMi())
        {
            MessageBox.Show(this,
                "Kurulum yönetici yetkisi ister. Programı kapatıp dosyaya sağ tıklayıp \"Yönetici olarak çalıştır\" ile açın.",
                "Yönetici gerekli", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Empty folder fields fall back to the defaults, although Dogrula already rejects empty
        // ones on step 1.
        var secenek = new Secenekler
        {
            Hedef = _hedef.Text.Trim().Length > 0 ? _hedef.Text.Trim() : Ortak.VarsayilanHedef,
            Veri = _veri.Text.Trim().Length > 0 ? _veri.Text.Trim() : Ortak.VarsayilanVeri,
            Port = (int)_port.Value,
            SunucuAdi = _sunucuAdi.Text.Trim(),
            Kapsam = _kapsam.SelectedIndex == 1 ? "LocalSubnet" : "any",
            LisansAnahtari = _anahtar.Text.Trim(),
            Sessiz = true
        };

        // The flag must be set before Goster runs, so the log page comes up with Back disabled and
        // Cancel hidden.
        _kurulumBasladi = true;
        Goster(_adimlar.Length - 1);

        // Kurulum çıktısı Ortak.CiktiHedefi üzerinden günlük kutusuna verilir.
        Ortak.CiktiHedefi(Ekle);

        var calisan = new Thread(() =>
        {
            var kod = 0;
            // An exception from the installer is written to the log and turned into exit code 1,
            // so Bitir always runs.
            try { kod = Kurulum.Calistir(secenek); }
            catch (Exception e) { Ekle("[HATA] " + e.GetType().Name + ": " + e.Message); kod = 1; }
            // Bitir touches controls, so it is queued onto the UI thread instead of being called
            // from the worker.
            BeginInvoke(() => Bitir(kod));
        }) { IsBackground = true };
        calisan.Start();
    }

    void Bitir(int kod)
    {
        // The output target is detached first, so nothing more is routed to Ekle after the final
        // messages.
        Ortak.CiktiHedefi(null);
        // The flag is set for failures too, which allows closing; the header is set directly
        // because Goster is not called again.
        _kuruldu = true;

        if (kod == 0)
        {
            _baslik.ForeColor = Vurgu;
            _baslik.Text = "Kurulum Tamamlandı";
            _altBaslik.Text = "EvleBex Web kuruldu";
            Ekle("");
            Ekle("Kurulum tamamlandı. Sertifika, lisans ve kullanıcı ayarlarını");
            Ekle("Başlat menüsündeki \"EvleBex Web Yönetim\" ekranından yapabilirsiniz.");
        }
        else
        {
            _baslik.ForeColor = Color.Firebrick;
            _baslik.Text = "Kurulum Tamamlanamadı";
            _altBaslik.Text = "Çıkış kodu " + kod;
            Ekle("");
            Ekle("Kurulum tamamlanamadı. Yukarıdaki satırlar sebebi söylüyor.");
        }

        _ileri.Text = "Kapat";
        _ileri.Enabled = true;
        _geri.Enabled = false;
    }

    void Ekle(string satir)
    {
        // Safe to call from the worker thread: it re-queues itself onto the box's thread and
        // appends there.
        if (_gunluk.InvokeRequired) { _gunluk.BeginInvoke(() => Ekle(satir)); return; }
        _gunluk.AppendText(satir + Environment.NewLine);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels every close request, including the title-bar button, while an install is
        // running.
        if (_kurulumBasladi && !_kuruldu) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }

    // ── yardımcılar ────────────────────────────────────────────────────────────────────────────

    static TableLayoutPanel YeniDuzen() => new()
    {
        Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, AutoSize = true,
        ColumnStyles =
        {
            new ColumnStyle(SizeType.Absolute, 170f), new ColumnStyle(SizeType.Percent, 100f)
        }
    };

    static Control Etiket(string metin) => new Label
    {
        Text = metin, AutoSize = false, Width = 165, Height = 28,
        TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 4, 0, 4)
    };

    static Control Aciklama(string metin) => new Label
    {
        Text = metin, ForeColor = Color.Gray, AutoSize = false, Width = 440, Height = 150,
        Margin = new Padding(0, 14, 0, 0)
    };

    static Control YaziBlok(string metin) => new Label
    {
        Text = metin, Dock = DockStyle.Fill, Padding = new Padding(2, 4, 2, 4)
    };

    /// <summary>Klasör yolu kutusu + "Gözat" düğmesi.</summary>
    Control KlasorSatiri(TextBox kutu)
    {
        var satir = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(0)
        };
        var gozat = new Button
        {
            Text = "Gözat…", AutoSize = true, FlatStyle = FlatStyle.System,
            Margin = new Padding(6, 0, 0, 0)
        };
        gozat.Click += (_, _) =>
        {
            // The dialog opens at the path already typed, and the box is changed only when the
            // user confirms with OK.
            using var secici = new FolderBrowserDialog { SelectedPath = kutu.Text };
            if (secici.ShowDialog(this) == DialogResult.OK) kutu.Text = secici.SelectedPath;
        };
        satir.Controls.Add(kutu);
        satir.Controls.Add(gozat);
        return satir;
    }

    /// <summary>Dış adres bu makineden DNS ile çözülebiliyor mu.</summary>
    static bool AdCozuluyorMu(string ad)
    {
        try
        {
            // An IP literal resolves to itself without a lookup, so a typed address passes.
            return Dns.GetHostAddresses(ad).Length > 0;
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or ArgumentException)
        {
            // Both a failed lookup and a malformed name count as not resolving.
            return false;
        }
    }

    /// <summary>
    /// Sihirbazı çalıştırır. Önyüz ince: kurma mantığı Kurulum/Kaldirma/Ortak'ta.
    /// </summary>
    public static int Calistir()
    {
        try
        {
            // Handlers are hooked up before Run, so exceptions on the UI thread reach
            // ThreadException instead of ending the process.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += static (_, e) => HataGoster(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += static (_, e) => HataGoster(e.ExceptionObject as Exception);

            ApplicationConfiguration.Initialize();
            System.Windows.Forms.Application.Run(new Sihirbaz());
            // This returns 0 once the window closes, whatever the install result was.
            return 0;
        }
        catch (Exception e)
        {
            HataGoster(e);
            return 1;
        }
    }

    static void HataGoster(Exception? e)
    {
        var ayrinti = e?.ToString() ?? "Bilinmeyen hata.";

        try
        {
            // The error log is appended in CommonApplicationData under Progress\EldaTia, with each
            // entry timestamped.
            string yol = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Progress", "EldaTia", "kurulum-hata.log");
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.AppendAllText(yol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n{ayrinti}\r\n\r\n");
        }
        catch { }

        MessageBox.Show("Kurulum sihirbazı başlatılamadı:\r\n\r\n" + ayrinti,
            "EvleBex Web kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
