namespace WelriLor.Models;

/// <summary>
/// Groq is the WelriLor cloud engine; WhisperLocal runs a ggml model on this machine.
/// </summary>
public enum SttEngine { Groq, WhisperLocal }

public enum CleanupMode { Quality, Fast, None }

/// <summary>
/// Minimized is the bottom pill (OverlayWindow), OnScreen the floating island.
/// </summary>
public enum IslandMode { Minimized, OnScreen }
