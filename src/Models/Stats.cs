/*
 * Usage statistics: Stats keeps lifetime totals and first and last use times, while DailyData
 * holds a DailyStats record of the same counters for each day.
 */
using System;
using System.Collections.Generic;

namespace WelriLor.Models;

public class DailyStats
{
    public int WordsTranscribed { get; set; }
    public int CharactersCleaned { get; set; }
    public double RecordingSeconds { get; set; }
    public int TranscriptionCount { get; set; }
}

public class Stats
{
    public DateTime FirstUsed { get; set; } = DateTime.Now;
    public DateTime LastUsed { get; set; } = DateTime.Now;
    public int TotalTranscriptions { get; set; }
    public double TotalRecordingSeconds { get; set; }
    public int TotalWordsTranscribed { get; set; }
    public int TotalCharactersCleaned { get; set; }
    /// <summary>
    /// Starts empty; each value carries one day's counts.
    /// </summary>
    public Dictionary<string, DailyStats> DailyData { get; set; } = new();
}
