namespace WelriLor.Models;

public enum AiProviderType { OpenAI, Anthropic, Gemini, XAI, Groq }

/// <summary>
/// The diary's own AI key. An empty ApiKey leaves the diary transcript as it was spoken.
/// </summary>
public class AiProviderConfig
{
    public AiProviderType Provider { get; set; } = AiProviderType.OpenAI;
    public string ApiKey { get; set; } = "";
    public string ModelId { get; set; } = "";
}
