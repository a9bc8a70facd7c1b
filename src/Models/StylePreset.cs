namespace WelriLor.Models;

public class StylePreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// A hex colour such as "#58A6FF", read by ColorConverter.
    /// </summary>
    public string Color { get; set; } = "#58A6FF";
    public string SystemPrompt { get; set; } = "";
}
