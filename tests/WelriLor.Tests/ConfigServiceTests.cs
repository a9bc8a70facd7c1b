/*
 * Checks that ConfigService keeps settings, stats and history on disk, reading each back through a
 * new instance so the values come from the file and not from memory. The constructor empties the
 * data folder first, because all tests share the one folder that TestSetup sets up for the
 * process.
 */
using WelriLor.Models;
using WelriLor.Services;
using Xunit;

namespace WelriLor.Tests;

public class ConfigServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the folder is emptied before every test.
    /// </summary>
    public ConfigServiceTests() => TestSetup.ResetAppData();

    [Fact]
    public void SettingsAreSavedAndReadBackByANewInstance()
    {
        var config = new ConfigService();
        var c = config.Config;
        c.SttEngine = SttEngine.WhisperLocal;
        c.CleanupMode = CleanupMode.Fast;
        c.IslandMode = IslandMode.OnScreen;
        c.HotkeyModifiers = "Ctrl";
        c.HotkeyKey = "Shift";
        c.TranslateTargetLang = "fr";
        c.AppLanguage = "es";
        c.Vocabulary.Add(new VocabWord { Word = "WelriLor", Context = "the app" });
        // The second instance below can only see what SaveConfig wrote.
        config.SaveConfig();

        var read = new ConfigService().Config;
        Assert.Equal(SttEngine.WhisperLocal, read.SttEngine);
        Assert.Equal(CleanupMode.Fast, read.CleanupMode);
        Assert.Equal(IslandMode.OnScreen, read.IslandMode);
        Assert.Equal(("Ctrl", "Shift"), (read.HotkeyModifiers, read.HotkeyKey));
        Assert.Equal("fr", read.TranslateTargetLang);
        Assert.Equal("es", read.AppLanguage);
        var word = Assert.Single(read.Vocabulary);
        Assert.Equal(("WelriLor", "the app"), (word.Word, word.Context));
    }

    [Fact]
    public void ABrokenConfigFileGivesTheDefaults()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriLor");
        Directory.CreateDirectory(dir);
        // Invalid JSON must not throw: the constructor falls back to the defaults asserted below.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");

        var c = new ConfigService().Config;
        Assert.Equal(SttEngine.Groq, c.SttEngine);
        Assert.Equal(CleanupMode.Quality, c.CleanupMode);
        Assert.Equal(IslandMode.Minimized, c.IslandMode);
        Assert.Equal(18000, c.FreeWordLimit);
    }

    [Fact]
    public void UpdateStatsAddsToTheTotalsAndToToday()
    {
        var config = new ConfigService();
        // Arguments are seconds, word count, raw text and cleaned text; totals become 4.0 s and 5
        // words, and characters count the cleaned text: 15 + 12 = 27.
        config.UpdateStats(2.5, 3, "go forward ten", "Go forward ten.");
        config.UpdateStats(1.5, 2, "hello there", "Hello there.");

        var stats = new ConfigService().Stats;
        Assert.Equal(2, stats.TotalTranscriptions);
        Assert.Equal(5, stats.TotalWordsTranscribed);
        Assert.Equal("Go forward ten.".Length + "Hello there.".Length, stats.TotalCharactersCleaned);
        Assert.Equal(4.0, stats.TotalRecordingSeconds, 3);
        var today = stats.DailyData[DateTime.Today.ToString("yyyy-MM-dd")];
        Assert.Equal((5, 27, 2), (today.WordsTranscribed, today.CharactersCleaned, today.TranscriptionCount));
        Assert.Equal(4.0, today.RecordingSeconds, 3);
    }

    [Fact]
    public void HistoryKeepsTheNewestFirstAndClearLocalDataEmptiesStatsAndHistory()
    {
        var config = new ConfigService();
        config.AddHistoryEntry(new HistoryEntry { RawText = "first" });
        config.AddHistoryEntry(new HistoryEntry { RawText = "second" });
        // Puts data into Stats so that ClearLocalData has something to clear.
        config.UpdateStats(1, 1, "first", "First.");

        var read = new ConfigService();
        // "second" was added last, so it comes first.
        Assert.Equal(["second", "first"], read.History.Select(h => h.RawText));

        read.ClearLocalData();
        var cleared = new ConfigService();
        Assert.Empty(cleared.History);
        Assert.Empty(cleared.Stats.DailyData);
        Assert.Equal(0, cleared.Stats.TotalWordsTranscribed);
    }
}
