/*
 * WPF binding, usable as a markup extension, that reads one key's string one-way through the
 * indexer path [key] on TranslationSource.Instance.
 */
using System.Windows;
using System.Windows.Data;

namespace WelriLor.Helpers;

public class LocExtension : Binding
{
    public LocExtension(string key) : base($"[{key}]")
    {
        Mode = BindingMode.OneWay;
        Source = TranslationSource.Instance;
    }
}
