using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Yonetim;

namespace EldaTia.Yonetim;

internal sealed class AnaPencere : Form
{
    private readonly StatusStrip _durumCubugu = new();
    private readonly ToolStripStatusLabel _durumYazisi = new() { Spring = true };

    private readonly GenelSekmesi _genel;
    private readonly WebSekmesi _web;
    private readonly SertifikaSekmesi _sertifika;

    public AnaPencere(string ayarYolu)
    {
        Text = "EvleBex Web — Yönetim";
        Width = 1000;
        Height = 780;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(880, 600);

        // Bu yazılımın kendi simgesi — çalışan .NET exe'sinden; yolu sabitlenmez.
        try
        {
            string? exe = Environment.ProcessPath;
            Icon = exe is not null ? Icon.ExtractAssociatedIcon(exe) : null;
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            // Simge yüklenemezse ekran varsayılan simgeyle açılır.
        }

        // Önce ayar okunur, sonra sekmeler kurulur: dil ve Web sekmesinin başlangıç
        // değerleri bu ayardan gelir.
        Ayarlar ayar = Ayarlar.Oku(ayarYolu, out string? uyari);
        Dil.Ayarla(ayar.DilKodu);

        TabControl sekmeler = new() { Dock = DockStyle.Fill, Padding = new Point(14, 6) };

        // Each tab gets the settings path and the status callback, and reloads its own data
        // through Tazele.
        _genel = new GenelSekmesi(ayarYolu, Durum);
        TabPage genel = new("Genel") { BackColor = Color.White };
        genel.Controls.Add(_genel);

        _web = new WebSekmesi(ayarYolu, ayar, Durum);
        TabPage web = new("Web") { BackColor = Color.White };
        web.Controls.Add(_web);

        _sertifika = new SertifikaSekmesi(ayarYolu, Durum);
        TabPage sertifika = new("Sertifika") { BackColor = Color.White };
        sertifika.Controls.Add(_sertifika);

        sekmeler.TabPages.AddRange(new[] { genel, web, sertifika });
        // The selected tab refreshes each time it is chosen, so changes made in another tab appear
        // there. The first tab is not refreshed at startup by this handler.
        sekmeler.SelectedIndexChanged += (_, _) =>
        {
            if (sekmeler.SelectedTab == genel) _genel.Tazele();
            else if (sekmeler.SelectedTab == web) _web.Tazele();
            else if (sekmeler.SelectedTab == sertifika) _sertifika.Tazele();
        };

        _durumCubugu.Items.Add(_durumYazisi);
        _durumYazisi.TextAlign = ContentAlignment.MiddleLeft;
        Controls.Add(sekmeler);
        Controls.Add(_durumCubugu);

        // Dil en sonda uygulanır: dizgiler sekmeler kurulurken yerleşiyor.
        DilArayuz.Cevir(this);
        Durum(uyari is null ? "Hazır." : $"UYARI: {uyari}");
    }

    /// <summary>
    /// Every status message is run through Dil.Al, including the warning text built above.
    /// </summary>
    private void Durum(string metin) => _durumYazisi.Text = Dil.Al(metin);
}
