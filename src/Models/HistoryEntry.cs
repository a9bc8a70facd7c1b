/*
 * One dictation result, keeping raw and cleaned text with the engine, model and duration used.
 */
namespace WelriLor.Models;

public class HistoryEntry
{
    /// <summary>
    /// The "N" format has no hyphens, so this takes the first eight hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string RawText { get; set; } = "";
    public string CleanedText { get; set; } = "";
    public string SttEngine { get; set; } = "";
    public string AiModel { get; set; } = "";
    public double DurationSeconds { get; set; }
}
