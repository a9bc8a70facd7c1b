using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Whisper.net;

namespace WelriLor.Services;

/// <summary>
/// Speech to text, either through the WelriLor cloud's transcribe function or with a local
/// Whisper ggml model.
/// </summary>
public class TranscriptionService : IDisposable
{
    private const string ModelBaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    private WhisperFactory? _factory;
    private string? _factoryPath;

    /// <summary>
    /// A language of "auto" is left out, so the server detects it. Without an access token the
    /// anon key is sent.
    /// </summary>
    public async Task<string> TranscribeCloud(byte[] wav, string language, string? accessToken = null)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "audio.wav");
        if (!string.IsNullOrEmpty(language) && language != "auto")
            form.Add(new StringContent(language), "language");

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseService.ProjectUrl}/functions/v1/transcribe");
        req.Headers.Add("apikey", SupabaseService.AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrEmpty(accessToken) ? SupabaseService.AnonKey : accessToken);
        req.Content = form;

        using var resp = await CleanupService.Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString()?.Trim() ?? "" : "";
    }

    /// <summary>
    /// Samples are 16 kHz mono. A missing model file throws, for the caller to show.
    /// </summary>
    public async Task<string> TranscribeWhisper(float[] samples, string modelPath, string language)
    {
        if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            throw new FileNotFoundException("No local Whisper model found. Download one in Settings.", modelPath);

        // The factory loads the model once and is kept until another model is chosen.
        if (_factory == null || _factoryPath != modelPath)
        {
            _factory?.Dispose();
            _factory = WhisperFactory.FromPath(modelPath);
            _factoryPath = modelPath;
        }

        await using var processor = _factory.CreateBuilder()
            .WithLanguage(string.IsNullOrEmpty(language) ? "auto" : language)
            .Build();

        var sb = new StringBuilder();
        await foreach (var segment in processor.ProcessAsync(samples))
            sb.Append(segment.Text);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Downloads ggml-{size}.bin into dir, reporting progress from 0 to 1. The file is written
    /// under a temporary name and renamed when complete, so a failed download leaves no partial
    /// model under the final name.
    /// </summary>
    public static async Task DownloadWhisperModel(string size, string dir, Action<double> progress)
    {
        Directory.CreateDirectory(dir);
        var finalPath = Path.Combine(dir, $"ggml-{size}.bin");
        var partPath = finalPath + ".part";

        try
        {
            using var resp = await CleanupService.Http.GetAsync($"{ModelBaseUrl}/ggml-{size}.bin", HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;

            await using (var stream = await resp.Content.ReadAsStreamAsync())
            await using (var file = File.Create(partPath))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) progress((double)done / total);
                }
            }

            File.Move(partPath, finalPath, overwrite: true);
            progress(1.0);
        }
        catch
        {
            if (File.Exists(partPath)) File.Delete(partPath);
            throw;
        }
    }

    public void Dispose()
    {
        _factory?.Dispose();
        _factory = null;
    }
}
