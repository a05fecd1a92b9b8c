/*
 * Collects a program path, display name, alias and visibility flag for publishing, either as a new
 * entry or by editing an existing Uygulama. Gozat fills the path and, when they are still empty,
 * the name and alias. Kaydet fills missing defaults, validates the input and builds Sonuc; when a
 * check fails it keeps the dialog open and shows a message in _uyari. In edit mode the alias
 * cannot be changed and the duplicate check is skipped.
 */
using EvleBex.Core;
using EvleBex.Core.Web;

namespace EvleBex.Yonetim;

/// <summary>Portalda yayınlanacak program için tek form: program dosyası, görünen ad ve takma ad.</summary>
public sealed class UygulamaPenceresi : Form
{
	/// <summary>
	/// True when an existing Uygulama was passed in, which switches the title, the labels and the
	/// save rules.
	/// </summary>
	private readonly bool _duzenleme;
	public Uygulama Sonuc { get; private set; } = null!;

	private readonly TextBox _yol = new() { Width = 380 };
	private readonly TextBox _ad = new() { Width = 380 };
	private readonly TextBox _takma = new() { Width = 200 };
	private readonly CheckBox _gorunur = new() { Text = "Portalda görünsün", AutoSize = true, Checked = true };
	private readonly Label _uyari = new() { ForeColor = Color.Firebrick, AutoSize = true, MaximumSize = new Size(460, 0) };

	public UygulamaPenceresi(Uygulama? mevcut = null)
	{
		_duzenleme = mevcut is not null;
		Text = _duzenleme ? "Uygulamayı düzenle" : "Uygulama yayınla";
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = false;
		MaximizeBox = false;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		MinimumSize = new Size(540, 0);
		BackColor = Color.White;
		Padding = new Padding(16);

		if (mevcut is not null)
		{
			_yol.Text = mevcut.Yol;
			_ad.Text = mevcut.GorunenAd;
			_takma.Text = mevcut.Takma;
			_takma.ReadOnly = true;
			_gorunur.Checked = mevcut.Gorunur;
		}

		Kur();
		DilArayuz.Cevir(this);
	}

	private void Kur()
	{
		var ana = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };

		var gozat = new Button { Text = "Gözat…", AutoSize = true, FlatStyle = FlatStyle.System, Margin = new Padding(8, 0, 0, 0) };
		gozat.Click += (_, _) => Gozat();
		var yolSatir = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		yolSatir.Controls.AddRange([_yol, gozat]);

		ana.Controls.Add(Etiket("Program"));
		ana.Controls.Add(yolSatir);
		ana.Controls.Add(Etiket("Portalda görünecek ad"));
		ana.Controls.Add(_ad);
		ana.Controls.Add(Etiket(_duzenleme ? "Takma ad (değiştirilemez)" : "Takma ad"));
		ana.Controls.Add(_takma);
		ana.Controls.Add(new Label
		{
			Text = _duzenleme
				? "Takma ad kullanıcıların indirdiği bağlantı dosyalarında geçtiği için\r\nyayınlandıktan sonra değiştirilmiyor."
				: "Kayıt defterinde ve bağlantı dosyasında kullanılır; boş bırakırsanız\r\nprogram adından üretilir.",
			ForeColor = Color.Gray,
			AutoSize = true,
			Margin = new Padding(0, 2, 0, 8)
		});
		ana.Controls.Add(_gorunur);
		ana.Controls.Add(_uyari);

		// DialogResult.None keeps the click from closing the form; Kaydet sets OK only after every
		// check passes.
		var kaydet = new Button { Text = "Kaydet", DialogResult = DialogResult.None, Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 12, 8, 0) };
		kaydet.Click += (_, _) => Kaydet();
		var iptal = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 12, 0, 0) };
		var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		alt.Controls.AddRange([kaydet, iptal]);
		ana.Controls.Add(alt);

		Controls.Add(ana);
		CancelButton = iptal;
	}

	private static Label Etiket(string metin) => new() { Text = metin, AutoSize = true, Font = new Font(DefaultFont, FontStyle.Bold), Margin = new Padding(0, 10, 0, 4) };

	private void Gozat()
	{
		using var dlg = new OpenFileDialog
		{
			Title = "Yayınlanacak programı seçin",
			Filter = "Program (*.exe)|*.exe|Bütün dosyalar (*.*)|*.*",
			InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		};
		if (dlg.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}

		_yol.Text = dlg.FileName;
		var ad = Path.GetFileNameWithoutExtension(dlg.FileName);
		// The name is filled only when empty, and the alias only for a new entry with an empty
		// alias, so typed values are never overwritten.
		if (_ad.Text.Trim().Length == 0)
		{
			_ad.Text = ad;
		}
		if (!_duzenleme && _takma.Text.Trim().Length == 0)
		{
			_takma.Text = TakmaUret(ad);
		}
	}

	/// <summary>Program adından takma ad üretir: "VS Code" → "vs-code".</summary>
	public static string TakmaUret(string ad)
	{
		// Lowercases invariantly, turns each character that is not an ASCII letter or digit into
		// '-', trims the dashes at both ends, then collapses runs. For example, "My  App!" becomes
		// "my--app-", then "my--app", then "my-app".
		var temizlendi = new List<char>();
		temizlendi.AddRange(ad.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-'));
		var takma = new string(temizlendi.ToArray()).Trim('-');
		while (takma.Contains("--"))
		{
			takma = takma.Replace("--", "-");
		}
		// An input with no ASCII letters or digits, such as "!!!", falls back to "uygulama".
		return takma.Length == 0 ? "uygulama" : takma;
	}

	private void Kaydet()
	{
		_uyari.Text = "";
		var yol = _yol.Text.Trim();
		var ad = _ad.Text.Trim();
		var takma = _takma.Text.Trim();

		// The file must exist at save time, not only when it was chosen.
		if (yol.Length == 0 || !File.Exists(yol))
		{
			_uyari.Text = "Program bulunamadı. Gözat ile seçin.";
			return;
		}
		if (ad.Length == 0)
		{
			ad = Path.GetFileNameWithoutExtension(yol);
		}
		if (takma.Length == 0)
		{
			takma = TakmaUret(ad);
		}
		if (!Uygulama.TakmaGecerli(takma))
		{
			_uyari.Text = "Takma ad yalnızca harf, rakam, nokta, tire ve alt çizgi içerebilir.";
			return;
		}
		// Only new entries are checked against the catalogue, because an edited entry keeps its
		// own alias.
		if (!_duzenleme && UygulamaKatalogu.Bul(takma) is not null)
		{
			_uyari.Text = Dil.Al("'{0}' takma adı zaten kullanılıyor. Başka bir ad yazın.", takma);
			return;
		}

		// Sonuc is set before DialogResult so a caller that sees OK can read it.
		Sonuc = new Uygulama(takma, ad, yol, "", 0, _gorunur.Checked);
		DialogResult = DialogResult.OK;
		Close();
	}
}
