namespace EvleBex.Core.Lisans;

/// <summary>
/// Konsolda gösterilen ve kopyalanan kısa kurulum kimliği: izin ilk 80 biti, karışmayan 32 harf ve
/// rakamla (0/O, 1/I yok), dörderli gruplar halinde, örneğin <c>K7QM-2XHD-9RWA-TC4N</c>.
/// </summary>
public static class KisaKimlik
{
    private const string Harfler = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static string Uret(string iz)
    {
        var sayi = 0UL;
        var bitler = 0;
        var sonuc = new System.Text.StringBuilder();
        for (var i = 0; i < 20; i += 2)
        {
            sayi = (sayi << 8) | Convert.ToByte(iz.Substring(i, 2), 16);
            for (bitler += 8; bitler >= 5; bitler -= 5)
            {
                if (sonuc.Length % 5 == 4) sonuc.Append('-');
                sonuc.Append(Harfler[(int)((sayi >> (bitler - 5)) & 31)]);
            }
        }
        return sonuc.ToString();
    }
}
