using EvleBex.Core.Web;

namespace EvleBex.Tests;

public class DisAdresTests
{
    [Fact]
    public async Task BulAsync_YanitVereniSorar_HicbiriYoksaNull()
    {
        var eski = Environment.GetEnvironmentVariable("EVLEBEX_DIS_ADRES");
        try
        {
            // Addresses are separated by semicolons and tried in order. The first is expected to
            // fail, so the second one answers.
            Environment.SetEnvironmentVariable("EVLEBEX_DIS_ADRES", $"http://127.0.0.1:9/ip;{Sunucu.HttpAdres}/ip");
            Assert.Equal("127.0.0.1", await DisAdres.BulAsync());

            Environment.SetEnvironmentVariable("EVLEBEX_DIS_ADRES", "http://127.0.0.1:9/ip");
            Assert.Null(await DisAdres.BulAsync());
        }
        finally { Environment.SetEnvironmentVariable("EVLEBEX_DIS_ADRES", eski); }
    }
}
