/*
 * Edits the user's custom vocabulary. Initialize must run before any add or remove handler fires,
 * since the handlers use the config and cleanup services it stores. Adding or removing a word
 * changes the config's Vocabulary list in place; SaveVocabulary then writes the config, hands the
 * same list to the cleanup service and rebinds the list view to a fresh copy of it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriLor.Models;
using WelriLor.Services;

namespace WelriLor.Views;

public partial class WordsView : UserControl
{
    private ConfigService _config = null!;
    private CleanupService _cleanup = null!;

    public WordsView()
    {
        InitializeComponent();
    }

    public void Initialize(ConfigService config, CleanupService cleanup)
    {
        _config = config;
        _cleanup = cleanup;
        WordList.ItemsSource = config.Config.Vocabulary.ToList();
    }

    private void OnAddWord(object sender, RoutedEventArgs e)
    {
        var word = WordInput.Text.Trim();
        // Blank or whitespace-only input adds nothing, while an empty context is allowed.
        if (word.Length == 0) return;

        _config.Config.Vocabulary.Add(new VocabWord { Word = word, Context = ContextInput.Text.Trim() });
        WordInput.Clear();
        ContextInput.Clear();
        SaveVocabulary();
    }

    private void OnRemoveWord(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: VocabWord word }) return;
        _config.Config.Vocabulary.Remove(word);
        SaveVocabulary();
    }

    private void SaveVocabulary()
    {
        _config.SaveConfig();
        _cleanup.SetVocabulary(_config.Config.Vocabulary);
        // A fresh copy, since the ItemsControl does not see changes made to a plain List.
        WordList.ItemsSource = _config.Config.Vocabulary.ToList();
    }
}
