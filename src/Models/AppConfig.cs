/*
 * Plain settings object for the app: every property has a public getter and setter and a default
 * from its initializer, so a new instance already holds a complete default configuration. It nests
 * the AI provider settings, a list of VocabWord entries and custom StylePreset styles, beside
 * hotkey, language, window position and account fields.
 */
using System.Collections.Generic;

namespace WelriLor.Models;

public class AppConfig
{
    public SttEngine SttEngine { get; set; } = SttEngine.Groq;
    public string HotkeyModifiers { get; set; } = "Ctrl+Alt";
    public string HotkeyKey { get; set; } = "Q";
    public CleanupMode CleanupMode { get; set; } = CleanupMode.Quality;
    /// <summary>
    /// Keys, paths and tokens default to empty strings rather than null.
    /// </summary>
    public string GroqApiKey { get; set; } = "";
    public string DeepgramApiKey { get; set; } = "";
    public string WhisperModelPath { get; set; } = "";
    public string WhisperModelSize { get; set; } = "base";
    public AiProviderConfig AiProvider { get; set; } = new();
    public bool HoldToRecord { get; set; }
    public string Language { get; set; } = "auto";
    public int InputDeviceIndex { get; set; } = -1;
    /// <summary>
    /// Collections start empty, not null, so a fresh instance can be added to directly.
    /// </summary>
    public List<VocabWord> Vocabulary { get; set; } = new();
    public bool IsPro { get; set; }
    public bool OnboardingCompleted { get; set; }
    public string ActiveStyleId { get; set; } = "smart-enhancer";
    public List<StylePreset> CustomStyles { get; set; } = new();
    public bool StartOnStartup { get; set; }
    public string OutputDeviceId { get; set; } = "";
    public IslandMode IslandMode { get; set; } = IslandMode.Minimized;
    public string DiaryHotkeyModifiers { get; set; } = "";
    public string DiaryHotkeyKey { get; set; } = "";
    public string TranslateHotkeyModifiers { get; set; } = "";
    public string TranslateHotkeyKey { get; set; } = "";
    public string TranslateSourceLang { get; set; } = "auto";
    public string TranslateTargetLang { get; set; } = "es";
    public string DiaryMarkdown { get; set; } = "";
    public int FreeWordLimit { get; set; } = 18000;

    public string AppLanguage { get; set; } = "en";
    public double IslandX { get; set; } = -1;
    public double IslandY { get; set; } = -1;

    // Supabase auth
    public string SupabaseAccessToken { get; set; } = "";
    public string SupabaseRefreshToken { get; set; } = "";
    public string UserFirstName { get; set; } = "";
    public string UserLastName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string LastUserId { get; set; } = "";
}

/// <summary>
/// A vocabulary word paired with a free-text context string; both default to empty.
/// </summary>
public class VocabWord
{
    public string Word { get; set; } = "";
    public string Context { get; set; } = "";
}
