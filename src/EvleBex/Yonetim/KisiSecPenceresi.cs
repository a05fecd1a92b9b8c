/*
 * Lets the user pick account and group names returned by WindowsHesaplari from a checked list, add
 * names that are not listed, or choose an "everyone" option when the caller passes its text. The
 * constructor seeds _secili from the incoming names. HesaplariOku then loads the two lists and
 * moves unknown selected names into the hand-typed set, and Doldur builds the rows. _secili is the
 * single record of what is checked, compared case-insensitively, and the list is rebuilt from it
 * on every search or change. Saving puts the result into Sonuc.
 */
using EvleBex.Core;
using EvleBex.Core.Depo;

namespace EvleBex.Yonetim;

/// <summary>Windows kişi ve gruplarından seçim: listede olmayan adlar elle eklenebilir, istenirse "herkes" seçeneği sunulur.</summary>
public sealed class KisiSecPenceresi : Form
{
	/// <summary>
	/// These keys name the ListViewGroup objects created in Kur and are used again in Ekle to look
	/// each group up via _liste.Groups[grup].
	/// </summary>
	private const string GrupKisiler = "kisiler";
	private const string GrupGruplar = "gruplar";
	private const string GrupElle = "elle";

	private readonly RadioButton _herkes;
	private readonly RadioButton _secilenler;
	private readonly bool _herkesVar;
	/// <summary>
	/// True while Doldur rebuilds the rows, so ItemChecked events raised by adding pre-checked
	/// items do not change _secili or the summary.
	/// </summary>
	private bool _doluyor;

	public string[] Sonuc { get; private set; } = null!;

	private readonly ListView _liste = new()
	{
		View = View.Details,
		CheckBoxes = true,
		FullRowSelect = true,
		MultiSelect = false,
		HideSelection = false,
		Dock = DockStyle.Fill
	};
	private readonly TextBox _ara = new() { Width = 260 };
	private readonly TextBox _elle = new() { Width = 260 };
	private readonly Label _ozet = new() { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
	/// <summary>
	/// Holds every checked name from all three sources, including names hidden by the current
	/// search; OrdinalIgnoreCase makes "Ahmet" and "ahmet" one entry.
	/// </summary>
	private readonly HashSet<string> _secili = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Names found in neither loaded list, filled from the initial selection by HesaplariOku and
	/// from the text box by ElleEkle.
	/// </summary>
	private readonly HashSet<string> _elleEklenen = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<string> _kisiler = [];
	private readonly List<string> _gruplar = [];

	public KisiSecPenceresi(string baslik, string aciklama, IReadOnlyList<string> secililer, string? herkesSecenegi = null)
	{
		Text = baslik;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowIcon = false;
		BackColor = Color.White;
		ClientSize = new Size(620, 640);
		MinimumSize = new Size(560, 520);
		Padding = new Padding(16);

		// A null list is treated as empty; blank entries are dropped and names are trimmed.
		foreach (var ad in secililer ?? Array.Empty<string>())
		{
			if (!string.IsNullOrWhiteSpace(ad))
			{
				_secili.Add(ad.Trim());
			}
		}

		_herkesVar = herkesSecenegi is not null;
		// With an everyone option, that button starts checked only when no names came in; for
		// example, [] selects everyone and ["ahmet"] selects "only selected". Without the option
		// this button is hidden and the other starts checked.
		_herkes = new RadioButton { Text = herkesSecenegi ?? "", AutoSize = true, Visible = _herkesVar, Checked = _herkesVar && _secili.Count == 0, Margin = new Padding(0, 0, 0, 2) };
		_secilenler = new RadioButton { Text = "Yalnız seçtiğim kişi ve gruplar", AutoSize = true, Checked = !_herkesVar || _secili.Count > 0, Margin = new Padding(0, 0, 0, 6) };

		// HesaplariOku must run before Doldur so the rows have names to show; SecimAcKapat then
		// sets the enabled state and writes the first summary.
		Kur(aciklama, _herkesVar);
		HesaplariOku();
		Doldur();
		SecimAcKapat();
		DilArayuz.Cevir(this);
	}

	private void Kur(string aciklama, bool herkesVar)
	{
		_liste.Columns.Add("Ad", 320);
		_liste.Columns.Add("Tür", 140);
		_liste.Groups.Add(new ListViewGroup(GrupGruplar, "Gruplar"));
		_liste.Groups.Add(new ListViewGroup(GrupKisiler, "Kişiler"));
		_liste.Groups.Add(new ListViewGroup(GrupElle, "Elle yazılanlar"));
		// Toggling Checked here raises ItemChecked, so the double-click goes through the same path
		// as clicking the check box.
		_liste.DoubleClick += (_, _) =>
		{
			if (_liste.SelectedItems.Count > 0)
			{
				_liste.SelectedItems[0].Checked = !_liste.SelectedItems[0].Checked;
			}
		};
		// Checking any row also switches to the "only selected" radio button.
		_liste.ItemChecked += (_, e) =>
		{
			if (_doluyor)
			{
				return;
			}
			if (e.Item.Checked)
			{
				_secili.Add(e.Item.Text);
				_secilenler.Checked = true;
			}
			else
			{
				_secili.Remove(e.Item.Text);
			}
			OzetiYaz();
		};
		// Each keystroke rebuilds the rows; checks survive because they live in _secili, not in
		// the items.
		_ara.TextChanged += (_, _) => Doldur();
		_elle.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				// This stops Enter from being handled further by the text box once the name has
				// been added.
				e.SuppressKeyPress = true;
				ElleEkle();
			}
		};
		_herkes.CheckedChanged += (_, _) => SecimAcKapat();

		// WinForms docks the last-added controls first, so the top and bottom panels claim their
		// edges and the list, added first, fills what is left.
		Controls.Add(_liste);
		Controls.Add(Alt(aciklama));
		Controls.Add(AramaSatiri());
		if (herkesVar)
		{
			Controls.Add(Ust());
		}
	}

	private Control Ust()
	{
		var panel = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, 6) };
		panel.Controls.AddRange([_herkes, _secilenler]);
		return panel;
	}

	private Control AramaSatiri()
	{
		var satir = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, 6) };
		satir.Controls.Add(new Label { Text = "Ara:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
		_ara.Margin = new Padding(0, 3, 12, 0);
		satir.Controls.Add(_ara);
		satir.Controls.Add(Dugme("Seçimi temizle", () =>
		{
			// Hand-typed names stay in their group, only unchecked.
			_secili.Clear();
			Doldur();
			OzetiYaz();
		}));
		return satir;
	}

	private Control Alt(string aciklama)
	{
		var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 8, 0, 0) };

		var elleSatir = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
		elleSatir.Controls.Add(new Label { Text = "Listede yok:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
		_elle.Margin = new Padding(0, 3, 8, 0);
		elleSatir.Controls.Add(_elle);
		elleSatir.Controls.Add(Dugme("Ekle", ElleEkle));
		alt.Controls.Add(elleSatir);

		alt.Controls.Add(new Label
		{
			Text = "Etki alanı hesapları listede görünmeyebilir; adı buraya yazabilirsiniz. Büyük/küçük harf ve etki alanı öneki önemli değil: FIRMA\\ahmet ile ahmet aynı kişidir.",
			ForeColor = Color.Gray,
			AutoSize = true,
			MaximumSize = new Size(560, 0),
			Margin = new Padding(0, 4, 0, 0)
		});
		_ozet.Font = new Font(DefaultFont, FontStyle.Bold);
		alt.Controls.Add(_ozet);
		alt.Controls.Add(new Label { Text = aciklama, ForeColor = Color.Gray, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 8, 0, 0) });

		var kaydet = new Button { Text = "Kaydet", Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 14, 8, 0) };
		kaydet.Click += (_, _) =>
		{
			// An empty result stands for "everyone"; otherwise the checked names are returned
			// without duplicates. "Only selected" with nothing checked is not saved, since it would
			// read as everyone; the summary shows "Hiçbiri seçilmedi." meanwhile.
			if (_herkesVar && !_herkes.Checked && !Secilenler().Any())
			{
				return;
			}
			// Without an everyone option, an empty selection is allowed and also yields an empty
			// array.
			Sonuc = !_herkesVar || !_herkes.Checked ? [.. Secilenler()] : [];
			DialogResult = DialogResult.OK;
			Close();
		};
		var iptal = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 14, 0, 0) };
		var dugmeler = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		dugmeler.Controls.AddRange([kaydet, iptal]);
		alt.Controls.Add(dugmeler);
		CancelButton = iptal;
		return alt;
	}

	private static Button Dugme(string metin, Action islev)
	{
		var dugme = new Button { Text = metin, AutoSize = true, MinimumSize = new Size(110, 26), FlatStyle = FlatStyle.System, Margin = new Padding(0, 2, 8, 0) };
		dugme.Click += (_, _) => islev();
		return dugme;
	}

	private void HesaplariOku()
	{
		try
		{
			// If either read fails, that list stays empty and the names can still be typed by
			// hand.
			_kisiler.AddRange(WindowsHesaplari.Listele());
		}
		catch (Exception)
		{
			// Hesaplar okunamazsa adlar elle yazılabilir.
		}
		try
		{
			_gruplar.AddRange(WindowsHesaplari.Gruplar());
		}
		catch (Exception)
		{
			// Gruplar okunamazsa adlar elle yazılabilir.
		}

		// Selected names that match neither list, ignoring case, go to the hand-typed group so
		// they stay visible and are counted.
		foreach (var ad in _secili)
		{
			if (!_kisiler.Contains(ad, StringComparer.OrdinalIgnoreCase) && !_gruplar.Contains(ad, StringComparer.OrdinalIgnoreCase))
			{
				_elleEklenen.Add(ad);
			}
		}
	}

	private void Doldur()
	{
		var suzgec = _ara.Text.Trim();
		// The flag is set before Clear, and the finally block resets it and ends the update even
		// if adding rows throws.
		_doluyor = true;
		_liste.BeginUpdate();
		try
		{
			_liste.Items.Clear();
			Ekle(_gruplar, GrupGruplar, "Grup", suzgec);
			Ekle(_kisiler, GrupKisiler, "Kişi", suzgec);
			Ekle(_elleEklenen, GrupElle, "Elle yazıldı", suzgec);
		}
		finally
		{
			_liste.EndUpdate();
			_doluyor = false;
		}
	}

	private void Ekle(IEnumerable<string> adlar, string grup, string tur, string suzgec)
	{
		// The filter is a case-insensitive substring match; selected names sort first, then
		// alphabetically. For example, with "zeynep" selected, ["ahmet", "zeynep"] shows zeynep,
		// then ahmet.
		var sirali = adlar
			.Where(ad => suzgec.Length == 0 || ad.Contains(suzgec, StringComparison.CurrentCultureIgnoreCase))
			.OrderByDescending(_secili.Contains)
			.ThenBy(ad => ad, StringComparer.CurrentCultureIgnoreCase);
		foreach (var ad in sirali)
		{
			_liste.Items.Add(new ListViewItem([ad, Dil.Al(tur)]) { Checked = _secili.Contains(ad), Group = _liste.Groups[grup] });
		}
	}

	private void ElleEkle()
	{
		var ad = _elle.Text.Trim();
		if (ad.Length == 0)
		{
			return;
		}
		// A typed name that matches a listed account or group is only checked there, as in
		// HesaplariOku, so it is neither shown nor counted twice.
		if (!_kisiler.Contains(ad, StringComparer.OrdinalIgnoreCase) && !_gruplar.Contains(ad, StringComparer.OrdinalIgnoreCase))
		{
			// The name is checked in _secili either way; it is only listed separately when neither
			// list has it.
			_elleEklenen.Add(ad);
		}
		_secili.Add(ad);
		_secilenler.Checked = true;
		_elle.Clear();
		Doldur();
		OzetiYaz();
	}

	/// <summary>
	/// Names are returned as groups, then accounts, then hand-typed names; Distinct drops a name
	/// that appears in more than one source, such as a name found both as a group and as an
	/// account.
	/// </summary>
	private IEnumerable<string> Secilenler() =>
		_gruplar.Where(_secili.Contains)
			.Concat(_kisiler.Where(_secili.Contains))
			.Concat(_elleEklenen.Where(_secili.Contains))
			.Distinct(StringComparer.OrdinalIgnoreCase);

	private void SecimAcKapat()
	{
		// While everyone is chosen, the list, search box and typed entry are disabled, but _secili
		// is kept, so switching back restores the earlier checks.
		var acik = !_herkesVar || !_herkes.Checked;
		_liste.Enabled = acik;
		_ara.Enabled = acik;
		_elle.Enabled = acik;
		OzetiYaz();
	}

	private void OzetiYaz()
	{
		if (_herkesVar && _herkes.Checked)
		{
			_ozet.Text = _herkes.Text;
			_ozet.ForeColor = Color.SeaGreen;
			return;
		}

		var parcalar = new List<string>();
		// Each source is counted on its own. For example, two checked groups and one account give
		// "Seçili: 2 grup, 1 kişi", and a name present in two sources counts in both.
		Say(parcalar, _gruplar.Count(_secili.Contains), "grup");
		Say(parcalar, _kisiler.Count(_secili.Contains), "kişi");
		Say(parcalar, _elleEklenen.Count(_secili.Contains), "elle yazılan");
		_ozet.Text = parcalar.Count == 0 ? Dil.Al("Hiçbiri seçilmedi.") : Dil.Al("Seçili: ") + string.Join(", ", parcalar);
		_ozet.ForeColor = parcalar.Count == 0 ? Color.Firebrick : Color.SeaGreen;
	}

	private static void Say(List<string> parcalar, int adet, string ad)
	{
		// Zero counts are left out, so an empty parcalar means nothing is selected.
		if (adet > 0)
		{
			parcalar.Add($"{adet} {Dil.Al(ad)}");
		}
	}
}
