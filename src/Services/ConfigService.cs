using System.IO;
using System.Text.Json;
using WelriLor.Models;

namespace WelriLor.Services;

/// <summary>
/// Settings, stats and history as JSON files under the user's application-data folder, in
/// WelriLor/. A missing or unreadable file gives the defaults.
/// </summary>
public class ConfigService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly string _configPath;
    private readonly string _statsPath;
    private readonly string _historyPath;

    public AppConfig Config { get; private set; }
    public Stats Stats { get; private set; }
    /// <summary>
    /// Newest first.
    /// </summary>
    public List<HistoryEntry> History { get; private set; }

    public ConfigService()
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriLor");
        Directory.CreateDirectory(_dir);
        _configPath = Path.Combine(_dir, "config.json");
        _statsPath = Path.Combine(_dir, "stats.json");
        _historyPath = Path.Combine(_dir, "history.json");

        Config = Load<AppConfig>(_configPath);
        Stats = Load<Stats>(_statsPath);
        History = Load<List<HistoryEntry>>(_historyPath);
    }

    private static T Load<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch { }
        return new T();
    }

    private static void Save<T>(string path, T value)
    {
        // Written to a temporary file first, so a crash mid-write leaves the old file whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts));
        File.Move(tmp, path, overwrite: true);
    }

    public void SaveConfig() => Save(_configPath, Config);

    public void SaveStats() => Save(_statsPath, Stats);

    public void AddHistoryEntry(HistoryEntry entry)
    {
        History.Insert(0, entry);
        Save(_historyPath, History);
    }

    /// <summary>
    /// Adds one transcription to the totals and to today's DailyData. Characters cleaned is the
    /// length of the cleaned text, as App reports it to the cloud.
    /// </summary>
    public void UpdateStats(double durationSeconds, int words, string raw, string cleaned)
    {
        Stats.TotalTranscriptions++;
        Stats.TotalWordsTranscribed += words;
        Stats.TotalCharactersCleaned += cleaned.Length;
        Stats.TotalRecordingSeconds += durationSeconds;
        Stats.LastUsed = DateTime.Now;

        var todayKey = DateTime.Today.ToString("yyyy-MM-dd");
        if (!Stats.DailyData.TryGetValue(todayKey, out var day))
        {
            day = new DailyStats();
            Stats.DailyData[todayKey] = day;
        }
        day.WordsTranscribed += words;
        day.CharactersCleaned += cleaned.Length;
        day.RecordingSeconds += durationSeconds;
        day.TranscriptionCount++;
        SaveStats();
    }

    /// <summary>
    /// Empties stats and history, for a different account signing in or a deleted account.
    /// </summary>
    public void ClearLocalData()
    {
        Stats = new Stats();
        History = new List<HistoryEntry>();
        SaveStats();
        Save(_historyPath, History);
    }

    public string GetWhisperModelsDir()
    {
        var dir = Path.Combine(_dir, "models");
        Directory.CreateDirectory(dir);
        return dir;
    }
}
