namespace WelriLor.Services;

public class MonthlyUsage
{
    /// <summary>
    /// "yyyy-MM", for example "2024-03".
    /// </summary>
    public string Month { get; set; } = "";
    public long WordsTranscribed { get; set; }
    public long CharactersCleaned { get; set; }
    public int TranscriptionCount { get; set; }
    public double RecordingSeconds { get; set; }
}

public class DailyStatsEntry
{
    public long WordsTranscribed { get; set; }
    public long CharactersCleaned { get; set; }
    public int TranscriptionCount { get; set; }
    public double RecordingSeconds { get; set; }
}
