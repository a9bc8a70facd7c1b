/*
 * Serves localized strings from the WelriLor.Resources.Strings resources through one shared
 * instance, and notifies bindings that everything changed whenever the culture is switched.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace WelriLor.Helpers;

public sealed class TranslationSource : INotifyPropertyChanged
{
    public static TranslationSource Instance { get; } = new();

    private readonly ResourceManager _rm = new("WelriLor.Resources.Strings", typeof(TranslationSource).Assembly);
    private CultureInfo _culture = CultureInfo.InvariantCulture;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A missing key yields the key itself rather than null.
    /// </summary>
    public string this[string key] => _rm.GetString(key, _culture) ?? key;

    public CultureInfo CurrentCulture
    {
        get => _culture;
        set
        {
            if (Equals(_culture, value)) return;
            _culture = value;
            // An empty property name signals that all properties changed, indexer bindings
            // included, so every bound string re-reads.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    public string Get(string key, params object[] args)
    {
        var fmt = this[key];
        // Formats only when arguments are given, so braces in a plain string are never parsed.
        return args.Length == 0 ? fmt : string.Format(_culture, fmt, args);
    }
}
