using EvleBex.Core.Ayar;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Core.Web;

/// <summary>
/// Hangi tarayıcı sekmesinin hangi Windows oturumunu açtığını izler. Sekme, yalnızca o
/// kullanıcının sekme açıldıktan SONRA beliren ve tek aday olan oturumuyla eşleşir; emin
/// olunamıyorsa eşleşme yapılmaz ve o oturuma hiç dokunulmaz.
/// </summary>
public sealed class PortalOturumIzi
{
    private sealed class Sekme
    {
        public string Kullanici = "";
        public DateTimeOffset Acilis;
        public HashSet<uint> Onceki = [];
        public uint? Kimlik;
    }

    private readonly Dictionary<string, Sekme> _sekmeler = [];
    private readonly object _kilit = new();

    /// <summary>Yeni sekmeyi, kullanıcının o anki oturumlarıyla birlikte kaydeder.</summary>
    public void Ac(string kullanici, IReadOnlyList<OturumBilgisi> oturumlar, DateTimeOffset simdi, string sekme)
    {
        lock (_kilit)
            _sekmeler[sekme] = new Sekme
            {
                Kullanici = kullanici,
                Acilis = simdi,
                Onceki = [.. oturumlar.Where(o => Kurtarma.AyniKisi(o.Kullanici, kullanici)).Select(o => o.Kimlik)],
            };
    }

    /// <summary>
    /// Sekmeyi açtığı oturumla eşleştirmeyi dener. Zaten eşleşmişse false ve durum "biliniyor";
    /// eşleşmezse durum nedenini söyler.
    /// </summary>
    public bool Ogren(string jeton, IReadOnlyList<OturumBilgisi> oturumlar, out uint kimlik, out string durum)
    {
        kimlik = 0;
        lock (_kilit)
        {
            if (!_sekmeler.TryGetValue(jeton, out Sekme? s))
            {
                durum = "sekme bilinmiyor";
                return false;
            }
            if (s.Kimlik != null)
            {
                kimlik = s.Kimlik.Value;
                durum = "biliniyor";
                return false;
            }

            // Candidates: sessions that appeared after the tab and belong to no other tab.
            var adaylar = oturumlar
                .Where(o => Kurtarma.AyniKisi(o.Kullanici, s.Kullanici) && !s.Onceki.Contains(o.Kimlik)
                            && (o.Giris == null || o.Giris >= s.Acilis.AddSeconds(-5))
                            && !_sekmeler.Values.Any(d => d.Kimlik == o.Kimlik))
                .ToList();
            if (adaylar.Count != 1)
            {
                durum = adaylar.Count == 0
                    ? "sekmeden sonra acilan oturum yok"
                    : adaylar.Count + " aday oturum var, hangisi oldugu kesin degil";
                return false;
            }
            kimlik = (s.Kimlik = adaylar[0].Kimlik).Value;
            durum = "yeni oturum";
            return true;
        }
    }

    /// <summary>Sekme kapandı: izi siler, eşleştiği oturumun kimliğini (yoksa null) döndürür.</summary>
    public uint? Birak(string jeton, IReadOnlyList<OturumBilgisi> oturumlar)
    {
        lock (_kilit)
        {
            // A tab that closes before its match was learned gets one last look.
            bool eslesti = Ogren(jeton, oturumlar, out uint kimlik, out string durum) || durum == "biliniyor";
            _sekmeler.Remove(jeton);
            return eslesti ? kimlik : null;
        }
    }

    /// <summary>Kimlik hâlâ o kullanıcının oturumu mu? (Oturum kimlikleri yeniden kullanılabilir.)</summary>
    public static bool Kapatilabilir(IReadOnlyList<OturumBilgisi> oturumlar, uint kimlik, string kullanici) =>
        oturumlar.Any(o => o.Kimlik == kimlik && Kurtarma.AyniKisi(o.Kullanici, kullanici));

    /// <summary>
    /// Sekmesi kapanma haberi vermeden giden, eşleşmiş oturumlardan sabır süresinden uzun süredir
    /// kopuk olanlar. Bunların izi silinir; kaybolan ya da el değiştiren oturumların izi de.
    /// </summary>
    public IEnumerable<uint> KopukKalanlar(IReadOnlyList<OturumBilgisi> oturumlar, TimeSpan sabir)
    {
        var sonuc = new List<uint>();
        lock (_kilit)
        {
            foreach (var (jeton, s) in _sekmeler.Where(x => x.Value.Kimlik != null).ToList())
            {
                OturumBilgisi? o = oturumlar.FirstOrDefault(x => x.Kimlik == s.Kimlik);
                if (o == null || !Kurtarma.AyniKisi(o.Kullanici, s.Kullanici))
                    _sekmeler.Remove(jeton);
                else if (o.Kopuk && o.KopmaZamani <= DateTimeOffset.Now - sabir)
                {
                    _sekmeler.Remove(jeton);
                    sonuc.Add(o.Kimlik);
                }
            }
        }
        return sonuc;
    }
}
