using EvleBex.Core;

namespace EvleBex.Yonetim;

/// <summary>Tek satırlık bir şey soran küçük pencere.</summary>
public static class Sorgu
{
    /// <summary>Yazılan metni döndürür; İptal'de null.</summary>
    public static string? Metin(string baslik, string soru, string? varsayilan, bool gizli = false)
    {
        using Form pencere = new()
        {
            Text = baslik,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Padding = new Padding(16),
        };
        TextBox kutu = new() { Text = varsayilan ?? "", Width = 380, UseSystemPasswordChar = gizli, Margin = new Padding(0, 0, 0, 8) };
        Button tamam = new() { Text = "Tamam", DialogResult = DialogResult.OK, Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 8, 8, 0) };
        Button iptal = new() { Text = "İptal", DialogResult = DialogResult.Cancel, Size = new Size(110, 30), FlatStyle = FlatStyle.System, Margin = new Padding(0, 8, 0, 0) };

        FlowLayoutPanel dugmeler = new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        dugmeler.Controls.AddRange([tamam, iptal]);
        FlowLayoutPanel govde = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        govde.Controls.Add(new Label { Text = soru, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        govde.Controls.Add(kutu);
        govde.Controls.Add(dugmeler);
        pencere.Controls.Add(govde);
        pencere.AcceptButton = tamam;
        pencere.CancelButton = iptal;
        DilArayuz.Cevir(pencere);

        return pencere.ShowDialog() == DialogResult.OK ? kutu.Text : null;
    }
}
