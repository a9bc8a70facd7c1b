/*
 * Covers DiffEngine's word-level diff and TranslationSource's English and Spanish string lookup.
 */
using System.Globalization;
using WelriLor.Helpers;
using Xunit;

namespace WelriLor.Tests;

public class HelperTests
{
    [Fact]
    public void WordDiffMarksTheReplacedWord()
    {
        // A replaced word yields Removed then Added, with the unchanged words around it marked
        // Equal.
        var diff = DiffEngine.ComputeWordDiff("the cat sat", "the dog sat");

        Assert.Equal(
            [new DiffSegment("the", DiffType.Equal), new DiffSegment("cat", DiffType.Removed),
             new DiffSegment("dog", DiffType.Added), new DiffSegment("sat", DiffType.Equal)],
            diff);
    }

    [Fact]
    public void StringsComeInEnglishAndSpanish()
    {
        var t = TranslationSource.Instance;
        try
        {
            // Invariant culture gives the English strings, and an unknown key comes back as the
            // key itself.
            t.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("Exit", t["App_Exit"]);
            Assert.Equal("Error: boom", t.Get("Error_Prefix", "boom"));
            Assert.Equal("No_Such_Key", t["No_Such_Key"]);

            t.CurrentCulture = new CultureInfo("es");
            Assert.Equal("Salir", t["App_Exit"]);
            Assert.Equal("5 de 18 palabras usadas este mes", t.Get("Home_UsageOf", "5", "18"));
        }
        finally
        {
            // TranslationSource.Instance is shared, so the culture is reset even when an assertion
            // fails, keeping later tests off Spanish.
            t.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
