/*
 * A voice diary page. It records speech, transcribes it with a cloud engine or local Whisper,
 * optionally reformats it through DiaryAiProcessor, and appends the result to one markdown
 * document held in config as DiaryMarkdown. RenderDocument rebuilds the whole view from that
 * string after every change. Edit mode swaps the rendered view for a text box and keeps a snapshot
 * so changes can be discarded. Initialize must run before anything else, since the services and
 * wave bars are null until then. The document is capped at MaxWords, counted as space-separated
 * tokens.
 */
using WelriLor.Services;
using WelriLor.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace WelriLor.Views;

public partial class DiaryView : UserControl
{
    private static TranslationSource T => TranslationSource.Instance;
    private ConfigService _config = null!;
    private AudioService _audio = null!;
    private TranscriptionService _stt = null!;
    private bool _isRecording;
    private bool _isProcessing;
    private Rectangle[] _waveBars = null!;
    /// <summary>
    /// Bar heights range from 3 to 20 within a 20-unit canvas, and each bar is kept vertically
    /// centred.
    /// </summary>
    private const double MinBarH = 3, MaxBarH = 20, CanvasH = 20;
    /// <summary>
    /// Words are counted by splitting on spaces only, so text joined by newlines counts as a single
    /// token.
    /// </summary>
    private const int MaxWords = 11000;
    private bool _isEditing;

    /// <summary>
    /// Takes the raw transcription and returns markdown. Output containing the decline marker is
    /// dropped.
    /// </summary>
    public Func<string, Task<string>>? DiaryAiProcessor { get; set; }
    /// <summary>
    /// Consulted before a recording starts. A false result blocks the recording.
    /// </summary>
    public Func<Task<bool>>? CheckUsageAllowed { get; set; }

    public DiaryView()
    {
        InitializeComponent();
    }

    public void Initialize(ConfigService config, AudioService audio, TranscriptionService stt)
    {
        _config = config;
        _audio = audio;
        _stt = stt;
        // The seven bars start at the minimum height and centred: (20 − 3) / 2 = 8.5 from the top.
        _waveBars = [DBar1, DBar2, DBar3, DBar4, DBar5, DBar6, DBar7];

        foreach (var bar in _waveBars)
        {
            bar.Height = MinBarH;
            Canvas.SetTop(bar, (CanvasH - MinBarH) / 2);
        }

        EmptyShortcutLabel.Text = config.Config.DiaryHotkeyModifiers + "+" + config.Config.DiaryHotkeyKey;
        RenderDocument();
    }

    public void RenderDocument()
    {
        // An empty modifier string means no shortcut is set, so a translated notice is shown
        // instead of a bare "+key".
        EmptyShortcutLabel.Text = string.IsNullOrWhiteSpace(_config.Config.DiaryHotkeyModifiers)
            ? T["Diary_ShortcutNotSet"]
            : _config.Config.DiaryHotkeyModifiers + "+" + _config.Config.DiaryHotkeyKey;
        var md = _config.Config.DiaryMarkdown;
        int wordCount = string.IsNullOrWhiteSpace(md) ? 0 : md.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        WordCount.Text = T.Get("Diary_WordCount", wordCount.ToString("N0"), MaxWords.ToString("N0"));

        if (string.IsNullOrWhiteSpace(md))
        {
            EmptyState.Visibility = Visibility.Visible;
            DocumentContent.Children.Clear();
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        DocumentContent.Children.Clear();

        // Toggling a checkbox rewrites that markdown line, saves it, and re-renders the entire
        // document from the new string.
        var panel = MarkdownRenderer.RenderToStackPanel(
            md, 13, new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            (lineIndex, isChecked) =>
            {
                _config.Config.DiaryMarkdown = MarkdownRenderer.ToggleCheckbox(_config.Config.DiaryMarkdown, lineIndex);
                _config.SaveConfig();
                RenderDocument();
            });
        DocumentContent.Children.Add(panel);
    }

    public void AppendToDocument(string markdownContent)
    {
        var md = _config.Config.DiaryMarkdown;
        int currentWords = string.IsNullOrWhiteSpace(md) ? 0 : md.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        int newWords = markdownContent.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        // Content that would pass the cap is cut to the words that still fit and followed by a
        // limit notice. For example, 10,990 existing words plus 25 new ones keeps the first 10 new
        // tokens.
        if (currentWords + newWords > MaxWords)
        {
            int remainingSpace = MaxWords - currentWords;
            // When the document is already full, the new content is dropped entirely.
            if (remainingSpace <= 0)
                return;

            var words = markdownContent.Split(' ', StringSplitOptions.None);
            markdownContent = string.Join(' ', words.Take(remainingSpace)) + "\n\n" + T["Diary_WordLimit"];
        }

        if (string.IsNullOrWhiteSpace(md))
        {
            _config.Config.DiaryMarkdown = markdownContent;
        }
        else
        {
            // Entries are separated by a markdown horizontal rule. Trailing whitespace is trimmed
            // first so the gap stays uniform.
            _config.Config.DiaryMarkdown = md.TrimEnd() + "\n\n---\n\n" + markdownContent;
        }
        // An entry added while the editor is open goes into the edit box and the snapshot too, so
        // neither Save nor Discard drops it.
        if (_isEditing)
        {
            _editSnapshot = _config.Config.DiaryMarkdown;
            EditBox.Text = EditBox.Text.TrimEnd() + "\n\n---\n\n" + markdownContent;
        }
        _config.SaveConfig();
        RenderDocument();
    }

    /// <summary>
    /// Loading is just a re-render, because the document lives entirely in config.
    /// </summary>
    public void LoadDiary()
    {
        RenderDocument();
    }

    // ══════════════ EDIT MODE ══════════════

    private string _editSnapshot = "";

    /// <summary>
    /// Edit mode only opens when it is not already open and the document is not empty. The snapshot
    /// is what Discard restores.
    /// </summary>
    private void OnEditClick(object sender, MouseButtonEventArgs e)
    {
        if (_isEditing || string.IsNullOrWhiteSpace(_config.Config.DiaryMarkdown)) return;
        _isEditing = true;
        _editSnapshot = _config.Config.DiaryMarkdown;
        EditBox.Text = _editSnapshot;
        ViewScroller.Visibility = Visibility.Collapsed;
        EditPanel.Visibility = Visibility.Visible;
        DiaryStatus.Text = T["Diary_Editing"];
        // Toggle toolbar buttons
        EditButton.Visibility = Visibility.Collapsed;
        DiscardButton.Visibility = Visibility.Visible;
        SaveButton.Visibility = Visibility.Visible;
        EditBox.Focus();
        // Places the caret at the end so typing continues after the latest entry.
        EditBox.CaretIndex = EditBox.Text.Length;
    }

    private void ExitEditMode()
    {
        _isEditing = false;
        EditPanel.Visibility = Visibility.Collapsed;
        ViewScroller.Visibility = Visibility.Visible;
        DiaryStatus.Text = "";
        EditButton.Visibility = Visibility.Visible;
        DiscardButton.Visibility = Visibility.Collapsed;
        SaveButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The edit box text replaces the whole document, including any entries appended while editing.
    /// </summary>
    private void OnEditSave(object sender, MouseButtonEventArgs e)
    {
        _config.Config.DiaryMarkdown = EditBox.Text;
        _config.SaveConfig();
        ExitEditMode();
        RenderDocument();
    }

    /// <summary>
    /// Restores the snapshot in memory without calling SaveConfig, then re-renders.
    /// </summary>
    private void OnEditDiscard(object sender, MouseButtonEventArgs e)
    {
        _config.Config.DiaryMarkdown = _editSnapshot;
        ExitEditMode();
        RenderDocument();
    }

    // ══════════════ AUDIO / RECORDING ══════════════

    public void UpdateAudioLevel(float level)
    {
        // Level updates are ignored unless recording. Dispatcher.Invoke moves the bar animation
        // onto the UI thread.
        if (_waveBars == null || !_isRecording) return;
        Dispatcher.Invoke(() =>
        {
            // The level is amplified 16× and capped at 1. For example, 0.05 becomes 0.8, giving
            // bars of 3 + 0.8 × 20 × (0.3 to 1.0), which is 7.8 to 19, each at a random height.
            // Anything under 0.005 stays at the minimum.
            float amplified = Math.Min(level * 16f, 1.0f);
            var rnd = Random.Shared;
            for (int i = 0; i < _waveBars.Length; i++)
            {
                double barH = amplified < 0.005f ? MinBarH :
                    Math.Clamp(MinBarH + (amplified * MaxBarH * (0.3 + rnd.NextDouble() * 0.7)), MinBarH, MaxBarH);
                _waveBars[i].BeginAnimation(FrameworkElement.HeightProperty,
                    new DoubleAnimation { To = barH, Duration = TimeSpan.FromMilliseconds(50) });
                // Animating Top together with Height keeps each bar centred as it grows.
                _waveBars[i].BeginAnimation(Canvas.TopProperty,
                    new DoubleAnimation { To = (CanvasH - barH) / 2, Duration = TimeSpan.FromMilliseconds(50) });
            }
        });
    }

    /// <summary>
    /// The first click starts recording and the second stops it and processes the audio. Clicks are
    /// ignored while processing is in progress.
    /// </summary>
    private async void OnMicClick(object sender, MouseButtonEventArgs e)
    {
        if (_isProcessing) return;

        // The usage check runs only when starting, never when stopping.
        if (!_isRecording && CheckUsageAllowed != null)
        {
            if (!await CheckUsageAllowed())
                return;
        }

        if (!_isRecording)
        {
            _isRecording = true;
            MicIcon.Visibility = Visibility.Collapsed;
            WaveBars.Visibility = Visibility.Visible;
            DiaryStatus.Text = T["Diary_Recording"];
            // The level handler is attached only while recording and removed on stop, so the bars
            // stop reacting.
            _audio.AudioLevelChanged += UpdateAudioLevel;
            _audio.StartRecording();
        }
        else
        {
            _isRecording = false;
            _isProcessing = true;
            _audio.AudioLevelChanged -= UpdateAudioLevel;
            WaveBars.Visibility = Visibility.Collapsed;
            MicIcon.Visibility = Visibility.Visible;
            DiaryStatus.Text = T["Diary_ProcessingShort"];
            ProcessingBar.Visibility = Visibility.Visible;

            // The Groq engine receives WAV bytes, while local Whisper receives the raw samples.
            var (samples, _) = _audio.StopRecording();
            try
            {
                // Empty audio or an empty transcription ends quietly. The finally block resets the
                // mic state again, which is harmless.
                if (samples.Length == 0) { ResetMicState(); return; }
                var wav = _audio.SamplesToWav(samples);

                string transcription;
                if (_config.Config.SttEngine == Models.SttEngine.Groq)
                    transcription = await _stt.TranscribeCloud(wav, _config.Config.Language);
                else
                    transcription = await _stt.TranscribeWhisper(samples, _config.Config.WhisperModelPath, _config.Config.Language);

                if (string.IsNullOrWhiteSpace(transcription)) { ResetMicState(); return; }

                string markdown;
                if (DiaryAiProcessor != null)
                {
                    markdown = await DiaryAiProcessor(transcription);
                    // A reply containing this marker is discarded and nothing is appended.
                    if (markdown.Contains("[WELRILOR_DECLINED]"))
                    {
                        ResetMicState();
                        return;
                    }
                }
                else
                {
                    // Without an AI processor, the entry becomes a bold local month, day and
                    // 24-hour time, followed by the trimmed transcription.
                    var header = DateTime.Now.ToString("MMM dd, HH:mm");
                    markdown = $"**{header}** — {transcription.Trim()}";
                }

                AppendToDocument(markdown);
                // Returning here still runs the finally block, which puts the mic back in its idle
                // state.
                return;
            }
            catch (Exception ex)
            {
                // Errors from transcription or AI processing are shown in a dialog. The finally
                // block then resets the state.
                MessageBox.Show(
                    T.Get("Diary_Error", ex.Message), "WelriLor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ResetMicState();
            }
        }
    }

    /// <summary>
    /// Restores the idle mic state and clears both flags, whatever path led here.
    /// </summary>
    private void ResetMicState()
    {
        _isProcessing = false;
        _isRecording = false;
        MicIcon.Visibility = Visibility.Visible;
        WaveBars.Visibility = Visibility.Collapsed;
        DiaryStatus.Text = "";
        ProcessingBar.Visibility = Visibility.Collapsed;
    }
}
