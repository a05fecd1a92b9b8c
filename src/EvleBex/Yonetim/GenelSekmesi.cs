/*
 * A Windows Forms tab that shows a summary of the background service, portal, certificate,
 * license, installation ID and version, next to buttons for an update check, license key entry,
 * copying the ID, backup or restore, and refresh. The constructor stores the settings path and a
 * status-line callback, builds the layout once in Kur, then fills the labels with Tazele. Each
 * action rereads the settings through Oku, which reports a read failure on the status line and
 * returns null, and the action then stops. Failed actions show the exception message in a message
 * box, and most actions end with Tazele so the labels match what was saved.
 */
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;
using EvleBex.Core.Lisans;
using System;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvleBex.Core;

namespace EvleBex.Yonetim;

/// <summary>Özet ve eylemler.</summary>
public sealed class GenelSekmesi : UserControl
{
    /// <summary>
    /// Path of the settings file; it is reread on every refresh and action, and written by key
    /// entry and by restore.
    /// </summary>
    private readonly string _ayarYolu;
    /// <summary>
    /// Status-line callback; it receives read errors, certificate warnings, progress from the
    /// update client and outcome messages.
    /// </summary>
    private readonly Action<string> _durum;

    /// <summary>
    /// The summary labels are placed by Kur but given text and colour only in Tazele.
    /// </summary>
    private readonly Label _servis = new(); private readonly Label _lisans = new();
    private readonly Label _kimlik = new(); private readonly Label _surum = new();
    private readonly Label _portal = new(); private readonly Label _sertifika = new();
    /// <summary>
    /// Held as a field so GuncellemeDenetleAsync can disable it while a check runs, which stops a
    /// second click from starting another check.
    /// </summary>
    private readonly Button _denetle = new();

    public GenelSekmesi(string ayarYolu, Action<string> durum)
    {
        _ayarYolu = ayarYolu;
        _durum = durum;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;
        Padding = new Padding(16);
        // Kur only places the controls, and Tazele gives them text, so a settings read error can
        // reach the status callback while the tab is still being built.
        Kur();
        Tazele();
    }

    private void Kur()
    {
        // Two columns: the info column takes the remaining width (100 percent) and the action
        // column autosizes to the buttons.
        var ozet = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(16), BackColor = Color.FromArgb(248, 250, 252) };
        ozet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ozet.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var bilgiler = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        // The array order sets the on-screen order of the labels, which differs from the order the
        // fields are declared in.
        foreach (var lb in new[] { _servis, _portal, _sertifika, _lisans, _kimlik, _surum })
        { lb.AutoSize = true; lb.Margin = new Padding(0, 0, 24, 6); bilgiler.Controls.Add(lb); }

        var eylemler = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        _denetle.Text = "Güncellemeleri denetle"; _denetle.Size = new Size(200, 32);
        _denetle.FlatStyle = FlatStyle.System;
        _denetle.Font = new Font(DefaultFont.FontFamily, 9.5f, FontStyle.Bold);
        _denetle.Margin = new Padding(0, 0, 0, 8);
        // The handler returns void, so GuncellemeDenetleAsync catches its own exceptions inside
        // its try block rather than leaving them to the event.
        _denetle.Click += async (_, _) => await GuncellemeDenetleAsync();
        eylemler.Controls.Add(_denetle);
        eylemler.Controls.Add(Dugme("Lisans anahtarı gir", (_, _) => AnahtarGir()));
        eylemler.Controls.Add(Dugme("Kurulum kimliğini kopyala", (_, _) => KimlikKopyala()));
        eylemler.Controls.Add(Dugme("Yedekle / geri yükle", (_, _) => Yedek()));
        eylemler.Controls.Add(Dugme("Yenile", (_, _) => Tazele()));

        ozet.Controls.Add(bilgiler, 0, 0);
        ozet.Controls.Add(eylemler, 1, 0);

        var sarici = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Dock = DockStyle.Top };
        sarici.Controls.Add(ozet);
        // MaximumSize with width KutuGenisligi and height 0 makes the note wrap at 800 pixels and
        // grow downward as needed.
        sarici.Controls.Add(new Label
        {
            Text = Dil.Al("Portal ve uygulamalar Web sekmesinde yönetiliyor; tarayıcıda çalıştırmayı kurulum kendisi kurar ve çalışır durumda tutar.\r\n\r\nLisans anahtarı bu ürüne özeldir (ürün kodu: {0}); EvleBex'nun anahtarı burada çalışmaz. Anahtar girilmemişse ürün deneme süresiyle çalışır — süre dolduğunda portal kapanmaz, durum burada ve günlükte yazar.", "eldatia"),
            ForeColor = Color.Gray, AutoSize = true, MaximumSize = new Size(KutuGenisligi, 0),
            Margin = new Padding(4, 4, 0, 0)
        });
        Controls.Add(sarici);
    }

    private const int KutuGenisligi = 800;

    /// <summary>
    /// Makes the 200x28 secondary buttons, which are slightly shorter than the 200x32 update
    /// button, and wires the given click handler.
    /// </summary>
    private static Button Dugme(string metin, EventHandler islev)
    {
        var d = new Button { Text = metin, Size = new Size(200, 28), FlatStyle = FlatStyle.System, Margin = new Padding(0, 0, 0, 6) };
        d.Click += islev;
        return d;
    }

    /// <summary>
    /// Service and version lines do not depend on settings, so they are filled before the null
    /// check; when settings can't be read, the other four labels show dashes and the method returns
    /// early.
    /// </summary>
    public void Tazele()
    {
        var ayar = Oku();
        _servis.Text = Dil.Al("Servis: ") + ServisDurumu();
        // ServisDurumu and ServisCalisiyor each open their own ServiceController, so the text and
        // the colour come from two separate queries.
        _servis.ForeColor = ServisCalisiyor() ? Color.SeaGreen : Color.Firebrick;
        _surum.Text = Dil.Al("Sürüm: {0}   (ürün: {1})", Ayarlar.Surum, Urun.Ad);
        _surum.ForeColor = Color.DimGray;
        if (ayar is null) { _portal.Text = Dil.Al("Portal: ayar okunamadı"); _sertifika.Text = Dil.Al("Sertifika: {0} ", "-"); _lisans.Text = Dil.Al("Lisans: ") + "-"; _kimlik.Text = Dil.Al("Kurulum kimliği: -"); return; }

        _portal.Text = ayar.WebAcik ? Dil.Al("Portal: açık, {0} portu", ayar.WebPort) : Dil.Al("Portal: kapalı");
        // A null from Uyari counts as no problem and turns the label green. A non-null message
        // turns it red and is also pushed to the status line, again on every refresh.
        var sert = EvleBex.Core.Web.Sertifika.Bak(ayar);
        var sorun = EvleBex.Core.Web.Sertifika.Uyari(sert);
        // A null server name becomes empty, so the name hint is added only when a name is set and
        // differs from the certificate name ignoring letter case.
        var alanAdi = (ayar.WebSunucuAdi ?? "").Trim();
        _sertifika.Text = sert == null
            ? Dil.Al("Sertifika: okunamadı — Sertifika sekmesinden alabilirsiniz")
            : Dil.Al("Sertifika: {0} ", sert.Ad) + Dil.Al(sert.Guvenilir ? "(güvenilir)" : "(GÜVENİLİR DEĞİL)") + Dil.Al(", bitiş {0}", sert.Bitis.ToString("dd.MM.yyyy")) + ((alanAdi.Length > 0 && !alanAdi.Equals(sert.Ad, StringComparison.OrdinalIgnoreCase)) ? Dil.Al("  —  portalın adı: {0} (Sertifika sekmesinden değiştirilir)", alanAdi) : "");
        _sertifika.ForeColor = sorun == null ? Color.SeaGreen : Color.Firebrick;
        if (sorun != null) _durum(sorun);

        // When Kurulu is false, the trial status is computed for the current moment, so it changes
        // between refreshes.
        _lisans.Text = ayar.Kurulu ? Dil.Al("Lisans: ") + ayar.LisansAnahtar
            : Dil.Al("Lisans: anahtar yok — ") + Deneme.Kur(ayar).Durum(DateTimeOffset.Now).Mesaj;
        try
        {
            // The same fingerprint file in the data folder is used by KimlikKopyala, so the copied
            // ID matches the one shown here; on failure only the exception type name is shown.
            var izi = CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik"));
            _kimlik.Text = Dil.Al("Kurulum kimliği: ") + KisaKimlik.Uret(izi);
        }
        catch (Exception ex) { _kimlik.Text = Dil.Al("Kurulum kimliği: okunamadı (") + ex.GetType().Name + ")"; }
    }

    /// <summary>
    /// Returns null on any read failure after reporting it, and every caller treats null as the
    /// signal to stop.
    /// </summary>
    private Ayarlar? Oku()
    {
        try { return Ayarlar.Oku(_ayarYolu); }
        catch (Exception ex) { _durum(Dil.Al("Ayar okunamadı: ") + ex.Message); return null; }
    }

    private static bool ServisCalisiyor()
    {
        // Any failure to query the service, such as no such service, counts as not running and
        // turns the label red.
        try { using var sc = new ServiceController(Urun.ServisAdi); return sc.Status == ServiceControllerStatus.Running; }
        catch (Exception) { return false; }
    }

    private static string ServisDurumu()
    {
        try
        {
            using var sc = new ServiceController(Urun.ServisAdi);
            // States other than Running and Stopped appear as the lower-cased enum name, for
            // example StartPending becomes "startpending".
            return sc.Status switch { ServiceControllerStatus.Running => Dil.Al("çalışıyor"), ServiceControllerStatus.Stopped => "durdu", _ => sc.Status.ToString().ToLowerInvariant() };
        }
        catch (Exception) { return Dil.Al("kurulu değil"); }
    }

    private void AnahtarGir()
    {
        var ayar = Oku(); if (ayar is null) return;
        // The current key is prefilled and the input is masked; a null result means the dialog was
        // cancelled.
        var yeni = Sorgu.Metin(Dil.Al("Lisans anahtarı"), Dil.Al("Anahtarı yazın ya da yapıştırın:"), ayar.LisansAnahtar, gizli: true);
        if (yeni is null) return;
        // The key is trimmed and upper-cased before saving. If saving fails the method returns, so
        // no validation or refresh runs.
        try { ayar.LisansAnahtar = yeni.Trim().ToUpperInvariant(); ayar.Yaz(_ayarYolu); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        Dogrula(ayar);
        Tazele();
    }

    /// <summary>Kaydedilen anahtarın geçerliliği hemen sorulur.</summary>
    private void Dogrula(Ayarlar ayar)
    {
        // Validation blocks the UI thread through GetResult. DoEvents processes pending messages
        // first so the wait cursor is shown, and the finally block restores the cursor on every
        // path.
        try
        {
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            using var depo = EvleBex.Core.Depo.KullaniciDeposu.Ac(ayar);
            using var yonetici = LisansYonetici.Kur(ayar, depo);
            var sonuc = yonetici.DogrulaAsync(true).GetAwaiter().GetResult();
            // The message body uses the response's user message if there is one, otherwise the
            // result note, otherwise nothing.
            MessageBox.Show(this, (sonuc.Calisabilir ? Dil.Al("Lisans geçerli.") : Dil.Al("Lisans geçersiz.")) + "\r\n\r\n" + (sonuc.Cevap?.KullaniciMesaji() ?? sonuc.Not ?? ""),
                "Lisans", MessageBoxButtons.OK,
                sonuc.Calisabilir ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            _durum(Dil.Al(sonuc.Calisabilir ? "Lisans doğrulandı." : "Lisans doğrulanamadı."));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Dil.Al("Lisans sorgusu başarısız"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Cursor = Cursors.Default; }
    }

    private void KimlikKopyala()
    {
        var ayar = Oku(); if (ayar is null) return;
        try
        {
            var izi = CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik"));
            // Only the short form from KisaKimlik goes to the clipboard, not the full fingerprint.
            Clipboard.SetText(KisaKimlik.Uret(izi));
            _durum(Dil.Al("Kurulum kimliği panoya kopyalandı."));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Dil.Al("Kopyalanamadı"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Yes backs up, No restores and Cancel does neither, but Tazele runs in all three cases.
    /// </summary>
    private void Yedek()
    {
        var soru = MessageBox.Show(this, Dil.Al("Evet: yedek al\r\nHayır: yedekten geri yükle"), Dil.Al("Yedekle / geri yükle"),
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (soru == DialogResult.Yes) YedegeYaz();
        else if (soru == DialogResult.No) YedektenYukle();
        Tazele();
    }

    /// <summary>
    /// Steps run in a fixed order: scope, then target file, then password, then export. Cancelling
    /// at any step returns before anything is written.
    /// </summary>
    private void YedegeYaz()
    {
        var ayar = Oku(); if (ayar is null) return;
        try
        {
            using var kapsamSecici = new YedekPenceresi(aktar: false, kapsam: EvleBex.Core.Depo.Aktarim.Kapsam.Tumu);
            if (kapsamSecici.ShowDialog(this) != DialogResult.OK) return;
            using var dialog = new SaveFileDialog
            {
                Title = Dil.Al("Yedeği kaydet"),
                Filter = Dil.Al("EvleBex Web yedeği (*.evlebex)|*.evlebex"),
                FileName = $"eldatia-yedek-{DateTime.Now:yyyyMMdd-HHmm}.evlebex",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The password is typed visibly, and one shorter than 8 characters (for example 7) is
            // rejected with a warning before the store is opened.
            var sifre = Sorgu.Metin(Dil.Al("Yedek parolası"), Dil.Al("Yedek parolası (en az 8 karakter):"), "", gizli: false);
            if (sifre is null) return;
            if (sifre.Length < 8) { MessageBox.Show(this, Dil.Al("Parola en az 8 karakter olmalı."), Dil.Al("Yedek"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            using var depo = EvleBex.Core.Depo.KullaniciDeposu.Ac(ayar);
            // The whole encrypted export is built in memory and written to the chosen file in one
            // call.
            File.WriteAllBytes(dialog.FileName, EvleBex.Core.Depo.Aktarim.DisaAktar(ayar, depo, sifre, kapsamSecici.SecilenKapsam));
            MessageBox.Show(this, Dil.Al("Yedek yazıldı: {0}\r\n\r\nParolayı kaybederseniz dosya açılamaz; başka kurtarma yolu yok.", dialog.FileName),
                Dil.Al("Yedek"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            _durum(Dil.Al("Yedek yazıldı."));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Dil.Al("Yedek alınamadı"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// The file is read once into memory; the same bytes go first to Incele with the password to
    /// learn the stored scope, and then to IceAktar.
    /// </summary>
    private void YedektenYukle()
    {
        var ayar = Oku(); if (ayar is null) return;
        try
        {
            using var dialog = new OpenFileDialog { Title = Dil.Al("Yedeği aç"), Filter = Dil.Al("EvleBex Web yedeği (*.evlebex)|*.evlebex|Tüm dosyalar (*.*)|*.*") };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var sifre = Sorgu.Metin(Dil.Al("Yedek parolası"), Dil.Al("Yedek parolası:"), "", gizli: false);
            if (sifre is null) return;
            var dosya = File.ReadAllBytes(dialog.FileName);
            var icerik = EvleBex.Core.Depo.Aktarim.Incele(dosya, sifre);     // önce hangi kapsamda olduğu bilinir, sonra denetim çizilir
            using var yukleyici = new YedekPenceresi(aktar: true, kapsam: icerik.Kapsam);
            if (yukleyici.ShowDialog(this) != DialogResult.OK) return;
            using var depo = EvleBex.Core.Depo.KullaniciDeposu.Ac(ayar);
            // IceAktar also receives the settings path, so a restore can rewrite the settings file
            // that later refreshes read.
            var sonuc = EvleBex.Core.Depo.Aktarim.IceAktar(dosya, ayar, depo, sifre, _ayarYolu, yukleyici.SecilenKapsam);
            MessageBox.Show(this, Dil.Al("{0} kullanıcı yazıldı, ayarlar güncellendi.\r\n\r\nDeğişikliğin tamamı için servisi yeniden başlatın.", sonuc.Kullanici),
                Dil.Al("Geri yükle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            _durum(Dil.Al("Yedek geri yüklendi."));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Dil.Al("Geri yüklenemedi"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private async Task GuncellemeDenetleAsync()
    {
        var ayar = Oku(); if (ayar is null) return;
        // The button is disabled only after settings were read; from here on the finally block
        // re-enables it and refreshes, including on the early returns inside the try.
        _denetle.Enabled = false;
        _durum(Dil.Al("Güncelleme soruluyor…"));
        try
        {
            string? neden = null;
            // Each client message goes to the status line and is also stored in neden, so neden
            // ends up holding the last message.
            using var istemci = new GuncellemeIstemci(ayar, m => _durum(neden = m));
            var bilgi = await istemci.DuyuruAlAsync();
            // A missing announcement and an invalid one get the same "no update information"
            // message.
            if (bilgi is null || !bilgi.Gecerli)
            {
                MessageBox.Show(this, Dil.Al("Güncelleme bilgisi alınamadı. Sunucu internete çıkamıyor ya da bu ürün için henüz yayın yok."), Dil.Al("Güncelleme"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!bilgi.DahaYeni(Ayarlar.Surum))
            {
                MessageBox.Show(this, Dil.Al("En son sürüm kurulu ({0}).", Ayarlar.Surum), Dil.Al("Güncelleme"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var soru = Dil.Al("Yeni sürüm var: {0}\r\n\r\n", bilgi.Surum)
                + (string.IsNullOrWhiteSpace(bilgi.Notlar) ? "" : bilgi.Notlar + "\r\n\r\n")
                + Dil.Al("Şimdi kurulsun mu? Kurulum sırasında servis kısa süre durur.");
            if (MessageBox.Show(this, soru, Dil.Al("Güncelleme"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            using var ilerlemePenceresi = new GuncellemePenceresi(bilgi.Surum);
            ilerlemePenceresi.Show(this);
            // Progress created on the UI thread posts its reports back to that thread, so Bildir
            // can update the progress window's controls.
            var ilerleme = new Progress<GuncellemeIlerleme>(ilerlemePenceresi.Bildir);
            // CancellationToken.None means the update can't be cancelled from this tab once it
            // starts.
            var baslatildi = await istemci.DenetleAsync(CancellationToken.None, ilerleme);
            ilerlemePenceresi.Close();
            _durum(Dil.Al(baslatildi ? "Güncelleme başlatıldı." : "Güncelleme yapılamadı."));
            // Tazele overwrites the status line, so a refusal's reason (the last log line) is shown here.
            if (!baslatildi) MessageBox.Show(this, neden, Dil.Al("Güncelleme yapılamadı."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Dil.Al("Güncelleme"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _denetle.Enabled = true; Tazele(); }
    }
}
