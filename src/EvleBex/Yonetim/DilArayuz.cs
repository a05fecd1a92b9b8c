using EvleBex.Core;

namespace EvleBex.Yonetim;

/// <summary>
/// Kurulmuş bir pencerenin dizgilerini konsolun diline çevirir: denetimler, sekmeler, gruplar,
/// liste sütunları ve açılır kutu seçenekleri. Pencere kurulduktan sonra en sonda çağrılır.
/// </summary>
public static class DilArayuz
{
    public static void Cevir(Control kok)
    {
        // Values typed into boxes are the user's data and are not translated.
        if (kok is not (TextBoxBase or UpDownBase or ComboBox) && Dil.Al(kok.Text) is var metin && metin != kok.Text)
        {
            kok.Text = metin;
        }

        if (kok is ComboBox kutu)
        {
            int secili = kutu.SelectedIndex;
            for (int i = 0; i < kutu.Items.Count; i++)
            {
                if (kutu.Items[i] is string secenek) kutu.Items[i] = Dil.Al(secenek);
            }
            kutu.SelectedIndex = secili;
        }

        if (kok is ListView liste)
        {
            foreach (ColumnHeader sutun in liste.Columns) sutun.Text = Dil.Al(sutun.Text);
            foreach (ListViewGroup grup in liste.Groups) grup.Header = Dil.Al(grup.Header);
        }

        foreach (Control alt in kok.Controls)
        {
            Cevir(alt);
        }
    }
}
