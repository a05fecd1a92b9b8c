using System.Net.Security;

namespace EvleBex.Kurulum
{
    /// <summary>.NET Framework 4.8'de olmayan, WinForms şablonunun ürettiği başlatma.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>.NET Framework 4.8'de olmayan denetim üyeleri.</summary>
    internal static class Uyumluluk
    {
        /// <summary>.NET Framework 4.8'in TextBox'ında ipucu yazısı yok: verilen metin gösterilmez.</summary>
        extension(TextBox k)
        {
            public string PlaceholderText { set { } }
        }

        /// <summary>ALPN'siz TLS istemci el sıkışması; seçeneklerden yalnız ad kullanılır.</summary>
        extension(SslStream akim)
        {
            public void AuthenticateAsClient(SslClientAuthenticationOptions secenek) => akim.AuthenticateAsClient(secenek.TargetHost);

            /// <summary>net48 ALPN konuşmaz: protokol hep boş okunur.</summary>
            public SslApplicationProtocol NegotiatedApplicationProtocol => default;
        }
    }
}

namespace System.Net.Security
{
    /// <summary>.NET Framework 4.8'de olmayan TLS istemci seçenekleri.</summary>
    internal sealed class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; } = "";
        public List<SslApplicationProtocol> ApplicationProtocols { get; set; } = [];
    }

    /// <summary>ALPN protokol adı (h2, http/1.1).</summary>
    internal readonly struct SslApplicationProtocol
    {
        private readonly string ad;
        public SslApplicationProtocol(string ad) => this.ad = ad;
        public static readonly SslApplicationProtocol Http2 = new("h2");
        public static readonly SslApplicationProtocol Http11 = new("http/1.1");
        public override string ToString() => ad ?? "";
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Dizi aralığı (<c>dizi[bas..]</c>) için derleyicinin istediği üye; .NET Framework 4.8'de yok.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] dizi, Range aralik)
        {
            var (bas, uzunluk) = aralik.GetOffsetAndLength(dizi.Length);
            var sonuc = new T[uzunluk];
            Array.Copy(dizi, bas, sonuc, 0, uzunluk);
            return sonuc;
        }
    }
}
