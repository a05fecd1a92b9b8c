using System.Windows.Forms;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Yonetim;

namespace EvleBex.Tests.Mono;

public class YonetimTests
{
    /// <summary>
    /// Depth-first over all descendants, parent before children, in Controls order. The walk
    /// descends into every control, not only matches.
    /// </summary>
    internal static IEnumerable<T> Bul<T>(Control kok) where T : Control =>
        kok.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(Bul<T>(c)));

    private static DialogResult Gir(ParolaPenceresi p, params string[] parolalar)
    {
        // Zip stops at the shorter list, so boxes beyond the given passwords keep their text.
        foreach (var (kutu, parola) in Bul<TextBox>(p).Zip(parolalar, (k, s) => (k, s))) kutu.Text = parola;
        Bul<Button>(p).First(b => b.Text == "Tamam").PerformClick();
        return p.DialogResult;
    }

    [Fact]
    public void ParolaKapisi_IlkAcilistaIkiKezSorarYalnizTuzluOzetYazarSonraYanlisiGeriCevirir()
    {
        var yol = Path.Combine(Ortam.GeciciKlasor(), "ayarlar.json");
        using (var yeni = new ParolaPenceresi(new Ayarlar { DilKodu = "tr" }, yol, yeniBelirle: true))
        {
            yeni.Show();
            // A mismatched confirmation must neither close with OK nor write the settings file.
            Assert.NotEqual(DialogResult.OK, Gir(yeni, "Gizli-123", "Gizli-124"));
            Assert.False(File.Exists(yol));
            Assert.Equal(DialogResult.OK, Gir(yeni, "Gizli-123", "Gizli-123"));
        }

        var ayar = Ayarlar.Oku(yol);
        Assert.True(ParolaPenceresi.Belirlenmis(ayar));
        // Only a salted hash is stored; the plain password never appears in the file.
        Assert.DoesNotContain("Gizli-123", File.ReadAllText(yol));
        using var soran = new ParolaPenceresi(ayar, yol, yeniBelirle: false);
        soran.Show();
        // The check is case-sensitive: a password differing only in case is rejected.
        Assert.NotEqual(DialogResult.OK, Gir(soran, "gizli-123"));
        Assert.Equal(DialogResult.OK, Gir(soran, "Gizli-123"));
    }

    [Fact]
    public void ParolaOzeti_HerSeferindeYeniTuzAlirBozukOzetHicbirParolayaUymaz()
    {
        var ozet = ParolaPenceresi.Ozetle("parola");
        // Each hash gets a fresh salt, so hashing the same password twice gives different results.
        Assert.NotEqual(ozet, ParolaPenceresi.Ozetle("parola"));
        Assert.True(ParolaPenceresi.Dogru(ozet, "parola"));
        // Empty input, plain text, zero iterations, an unknown algorithm and a truncated hash must
        // each return false rather than throw.
        foreach (var bozuk in new[] { "", "parola", "pbkdf2-sha256$0$AA==$AA==", ozet.Replace("pbkdf2-sha256", "md5"), ozet.Substring(0, ozet.Length - 6) })
            Assert.False(ParolaPenceresi.Dogru(bozuk, "parola"));
    }

    [Fact]
    public void DilArayuz_PencereAgaciniCevirirKutulardakiVeriyeDokunmaz()
    {
        var liste = new ListView();
        liste.Columns.Add("Ad");
        liste.Groups.Add(new ListViewGroup("g", "Gruplar"));
        var secim = new ComboBox { Items = { "Türkçe", "Herkese zorunlu" } };
        secim.SelectedIndex = 1;
        var sekme = new TabPage("Genel");
        var kutu = new GroupBox { Text = "Marka" };
        kutu.Controls.AddRange([new Label { Text = "Yenile" }, new TextBox { Text = "Yenile" }, secim, liste, new Label { Text = "çeviri yok" }]);
        sekme.Controls.Add(kutu);
        using var pencere = new Form { Text = "Yedekle" };
        pencere.Controls.Add(new TabControl { TabPages = { sekme } });

        Dil.Ayarla("en");
        // Language is reset in finally so later tests do not run in English.
        try { DilArayuz.Cevir(pencere); }
        finally { Dil.Ayarla("tr"); }

        // TextBox content is data and stays as it is. A label with no translation keeps its text.
        Assert.Equal(new[] { "Back up", "General", "Branding", "Refresh", "Yenile", "çeviri yok" },
            new[] { pencere.Text, sekme.Text, kutu.Text, kutu.Controls[0].Text, kutu.Controls[1].Text, kutu.Controls[4].Text });
        // Combo items are translated where an entry exists, and the selected index is kept.
        Assert.Equal(new object[] { "Türkçe", "Required for everyone" }, secim.Items.Cast<object>());
        Assert.Equal(1, secim.SelectedIndex);
        Assert.Equal(("Name", "Groups"), (liste.Columns[0].Text, liste.Groups[0].Header));
    }

    [Fact]
    public void KisiSecPenceresi_HerkesSecenegiyleHicbiriSecilmedenYalnizSectiklerimKaydedilmez()
    {
        // Saving with nobody selected under the "only selected" choice must not return OK.
        using var pencere = new KisiSecPenceresi("Not Defteri — kimler görebilir", "", ["ali"], "Herkes görebilir");
        pencere.Show();
        var kaydet = Bul<Button>(pencere).First(b => b.Text == "Kaydet");
        Bul<Button>(pencere).First(b => b.Text == "Seçimi temizle").PerformClick();
        kaydet.PerformClick();
        Assert.NotEqual(DialogResult.OK, pencere.DialogResult);

        // Under the "everyone" choice the save succeeds with an empty selection.
        Bul<RadioButton>(pencere).First(r => r.Text == "Herkes görebilir").Checked = true;
        kaydet.PerformClick();
        Assert.Equal((DialogResult.OK, 0), (pencere.DialogResult, pencere.Sonuc.Length));
    }

    [Fact]
    public void YedekPenceresi_GeriYuklemedeYalnizDosyadakiBolumSecilirHicbiriSecilmezseDevamEdilmez()
    {
        using (var yedek = new YedekPenceresi(aktar: false, kapsam: Aktarim.Kapsam.Tumu))
            Assert.Equal(Aktarim.Kapsam.Tumu, yedek.SecilenKapsam);

        using var geri = new YedekPenceresi(aktar: true, kapsam: Aktarim.Kapsam.Ayarlar);
        var kutular = Bul<CheckBox>(geri).ToList();
        // On restore, only the section present in the file is enabled and checked; the others are
        // disabled and unchecked.
        Assert.Equal(new[] { (true, true), (false, false) }, kutular.Select(k => (k.Enabled, k.Checked)));
        Assert.Equal(Aktarim.Kapsam.Ayarlar, geri.SecilenKapsam);

        kutular[0].Checked = false;
        // Unchecking the last box gives an empty scope, and the restore button turns off.
        Assert.Equal((Aktarim.Kapsam)0, geri.SecilenKapsam);
        Assert.False(Bul<Button>(geri).First(b => b.Text == "Geri yükle").Enabled);
    }
}
