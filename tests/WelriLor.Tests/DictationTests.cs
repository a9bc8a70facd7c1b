/*
 * Runs a recorded speech sample through the chain the app uses: AudioService makes a WAV,
 * TranscriptionService gives text, CleanupService cleans it, and ConfigService and SupabaseService
 * record history, stats and usage. The other tests check what CleanupService puts into its chat
 * request by parsing the last request body the server kept in State.CleanupRequests.
 */
using System.Text.Json;
using WelriLor.Models;
using WelriLor.Services;
using Xunit;

namespace WelriLor.Tests;

/// <summary>
/// Dictation, translation, vocabulary and styles, through the services as App and the views join
/// them, against the cloud stand-in.
/// </summary>
[Collection("cloud")]
public class DictationTests(CloudFixture cloud)
{
    /// <summary>
    /// A raw recording at a fixed system path; tests that load it fail where the file is absent.
    /// </summary>
    private const string SpeechFile = "/usr/share/pocketsphinx/test/data/goforward.raw";

    private static float[] LoadSpeech()
    {
        // 16 kHz mono 16-bit PCM, the format AudioService records.
        var bytes = File.ReadAllBytes(SpeechFile);
        // Each pair of bytes is one Int16, divided by 32768 into the range [-1, 1); an odd
        // trailing byte is dropped.
        var samples = new float[bytes.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
        return samples;
    }

    private JsonElement LastCleanupMessage(string role)
    {
        // [^1] is the newest request kept, so this reads the call just made; Clone keeps the
        // element usable after the document is disposed.
        using var doc = JsonDocument.Parse(cloud.State.CleanupRequests[^1]);
        return doc.RootElement.GetProperty("messages").EnumerateArray()
            .First(m => m.GetProperty("role").GetString() == role).GetProperty("content").Clone();
    }

    private string LastModel()
    {
        // Same newest request, read for the model name that was asked for.
        using var doc = JsonDocument.Parse(cloud.State.CleanupRequests[^1]);
        return doc.RootElement.GetProperty("model").GetString()!;
    }

    [Fact]
    public async Task SpeechIsTranscribedCleanedAndCounted()
    {
        // This class has no constructor that clears local data, so this test, which writes history
        // and stats, clears it itself.
        TestSetup.ResetAppData();
        var (supabase, _) = await cloud.SignUpAsync();
        var config = new ConfigService();
        using var stt = new TranscriptionService();
        var cleanup = new CleanupService { AccessToken = supabase.AccessToken };
        var audio = new AudioService();

        var samples = LoadSpeech();
        var raw = await stt.TranscribeCloud(audio.SamplesToWav(samples), config.Config.Language, supabase.AccessToken);
        var cleaned = await cleanup.CleanupCloud(raw);

        // The server's cleanup returns its input unchanged, so cleaned equals raw.
        Assert.Equal("go forward ten meters", raw);
        Assert.Equal(raw, cleaned);

        // Duration in seconds is the sample count divided by SampleRate; the asserted transcript
        // gives 4 words.
        var duration = samples.Length / (double)AudioService.SampleRate;
        var words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        config.AddHistoryEntry(new HistoryEntry { RawText = raw, CleanedText = cleaned, DurationSeconds = duration, SttEngine = config.Config.SttEngine.ToString() });
        config.UpdateStats(duration, words, raw, cleaned);
        // Local stats and cloud usage are separate stores, each updated by its own call and
        // checked below.
        await supabase.IncrementUsage(words, cleaned.Length, duration);
        await supabase.IncrementDailyStats(DateTime.Today.ToString("yyyy-MM-dd"), words, cleaned.Length, duration);

        var read = new ConfigService();
        // After the reset SttEngine holds its default, recorded by its enum name "Groq".
        Assert.Equal("Groq", Assert.Single(read.History).SttEngine);
        Assert.Equal(4, read.Stats.DailyData[DateTime.Today.ToString("yyyy-MM-dd")].WordsTranscribed);
        var usage = await supabase.GetUsageForMonth(DateTime.Now.ToString("yyyy-MM"));
        // One IncrementUsage call gives a TranscriptionCount of 1.
        Assert.Equal((4L, 1), (usage.WordsTranscribed, usage.TranscriptionCount));
        var daily = (await supabase.FetchAllDailyStats())[DateTime.Today.ToString("yyyy-MM-dd")];
        Assert.Equal((4L, (long)cleaned.Length), (daily.WordsTranscribed, daily.CharactersCleaned));
    }

    [Fact]
    public async Task LocalWhisperWithoutAModelFails()
    {
        using var stt = new TranscriptionService();

        // Both an empty path and a missing file must throw FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => stt.TranscribeWhisper(LoadSpeech(), "", "en"));
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            stt.TranscribeWhisper(LoadSpeech(), Path.Combine(Path.GetTempPath(), "ggml-missing.bin"), "en"));
    }

    [Fact]
    public async Task TranslationAsksForTheTargetLanguage()
    {
        var cleanup = new CleanupService();

        // No AccessToken is set on this CleanupService, and the server still answers with the text
        // unchanged.
        var result = await cleanup.TranslateCloud("good morning", "Spanish");

        Assert.Equal("good morning", result);
        // The target language goes into the system message, the text itself into the user message.
        Assert.Contains("into Spanish", LastCleanupMessage("system").GetString());
        Assert.Equal("good morning", LastCleanupMessage("user").GetString());
    }

    [Fact]
    public async Task VocabularyReachesTheCleanupRequest()
    {
        var cleanup = new CleanupService();
        cleanup.SetVocabulary([new VocabWord { Word = "Kubernetes", Context = "container platform" }]);

        await cleanup.CleanupCloud("deploy to cooper netties");

        // Each vocabulary entry appears in the system prompt as "Word (Context)".
        Assert.Contains("Kubernetes (container platform)", LastCleanupMessage("system").GetString());
    }

    [Fact]
    public async Task TheActiveStyleReachesTheCleanupRequestAndNullGivesTheDefault()
    {
        var cleanup = new CleanupService();

        // A style prompt opens the system message.
        cleanup.SetStylePrompt("Answer like a pirate.");
        await cleanup.CleanupCloud("hello");
        Assert.StartsWith("Answer like a pirate.", LastCleanupMessage("system").GetString());
        var qualityModel = LastModel();

        // Null restores the default prompt, recognised by its marker token, and CleanupCloudFast
        // must ask for a different model than CleanupCloud did.
        cleanup.SetStylePrompt(null);
        await cleanup.CleanupCloudFast("hello");
        var defaultPrompt = LastCleanupMessage("system").GetString();
        Assert.DoesNotContain("pirate", defaultPrompt);
        Assert.Contains("[WELRILOR_DECLINED]", defaultPrompt);
        Assert.NotEqual(qualityModel, LastModel());
    }
}
