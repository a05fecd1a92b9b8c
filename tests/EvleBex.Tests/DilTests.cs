using System.Text.RegularExpressions;
using EvleBex.Core;

namespace EvleBex.Tests;

public class DilTests
{
    [Fact]
    public void Cevir_SayfaninHerMetniIngilizcedeVar()
    {
        var sayfa = File.ReadAllText(Path.Combine(Ortam.Kok, "src/EvleBex/Servis/Sayfa.cs"));
        // Collects the literal strings passed to C( or Dil.Cevir(dil, in the page source. The
        // count check catches a regex that silently matches nothing.
        var metinler = Regex.Matches(sayfa, @"(?:\bC\(|Dil\.Cevir\(dil, )""([^""]+)""").Select(m => m.Groups[1].Value).ToList();
        Assert.True(metinler.Count > 30);
        Assert.All(metinler, m => Assert.NotEqual(m, Dil.Cevir("en", m)));
        Assert.Equal("Sign in", Dil.Cevir("en", "Giriş"));
        Assert.Equal("Giriş", Dil.Cevir("tr", "Giriş"));
        // Text with no table entry comes back unchanged.
        Assert.Equal("Tabloda yok: 3", Dil.Cevir("en", "Tabloda yok: 3"));
    }

    [Fact]
    public void Tarayicidan_OnceliklisiniSecer_DesteklenmeyendeAyaraDoner()
    {
        // q-weights decide: en-GB at 0.8 beats tr at 0.5, unsupported de is skipped, and the
        // region part is dropped.
        Assert.Equal("en", Dil.Tarayicidan("de-DE,tr;q=0.5,en-GB;q=0.8", "tr"));
        // If no listed language is supported, the setting's language is used.
        Assert.Equal("tr", Dil.Tarayicidan("de-DE,fr;q=0.8", "tr"));
    }
}
