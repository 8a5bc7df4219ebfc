/*
 * Drives a Lottie player through four fixed frame ranges and mirrors its position onto four step
 * buttons. Every frame change on the player runs UpdatePhase, which maps the frame to a phase with
 * PhaseOf, moves the "active" and "done" classes when the phase changes, and fills that step's
 * progress bar. Play/pause, step clicks and Reduced Motion all seek the player, and the new frame
 * comes back through the same frame handler. Language changes swap the asset path and fall back to
 * English.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.Controls;
using System.Windows.Input;

namespace PhotoCleaner.Avalonia.Views;

/// <summary>
/// The animated "organize" explainer: a localized Lottie animation in four phases, with four step
/// buttons that follow the animation and seek it. Reduced Motion holds a representative still frame
/// instead of playing.
/// </summary>
public partial class OrganizeExplainer : UserControl
{
    /// <summary>Keeps the full set as plain avares:// assets, one per supported language.</summary>
    private const string AssetBase = "avares://Selletix/Assets/Lottie/Organize/";

    /// <summary>
    /// Codes outside this list fall back to "en" in ApplyLanguage, so each listed code needs its
    /// own asset file.
    /// </summary>
    private static readonly string[] Languages = ["fr", "en", "es", "it", "pt", "de"];

    /// <summary>The first frame of each phase.</summary>
    public static readonly int[] PhaseStart = [0, 204, 408, 672];

    /// <summary>The representative frame each phase holds when paused, near the end of the phase.</summary>
    public static readonly int[] PhaseStill = [185, 390, 655, 860];

    /// <summary>
    /// Each length is the next phase's start minus this one's, so the last phase runs from 672 to
    /// 900. UpdatePhase divides by it to get a 0–1 progress.
    /// </summary>
    private static readonly int[] PhaseLength = [204, 204, 264, 228];

    private readonly Button[] _steps;
    private readonly Border[] _nums;
    private readonly ProgressBar[] _progs;
    /// <summary>
    /// Starts at -1 so the first UpdatePhase call always applies the classes.
    /// </summary>
    private int _phase = -1;

    public OrganizeExplainer()
    {
        InitializeComponent();
        // Index i in these arrays is phase i, in the same order as PhaseStart, PhaseStill and
        // PhaseLength.
        _steps = [Step1, Step2, Step3, Step4];
        _nums = [Num1, Num2, Num3, Num4];
        _progs = [Prog1, Prog2, Prog3, Prog4];

        // Follow the animation's frame to highlight the current step and its progress.
        Player.PropertyChanged += (_, e) =>
        {
            if (e.Property == SkottieView.FrameProperty)
            {
                UpdatePhase();
            }
        };

        UpdatePhase();
        // Sets the first source, since the default "en" never raises a property change.
        ApplyLanguage();
    }

    /// <summary>ISO-639-1 language the animation renders in. The animation follows it live.</summary>
    public string UiLanguage
    {
        get => GetValue(UiLanguageProperty);
        set => SetValue(UiLanguageProperty, value);
    }

    /// <summary>
    /// Honour Reduced Motion: when switched on, playback stops on the representative frame of the phase
    /// already visible.
    /// </summary>
    public bool ReducedMotion
    {
        get => GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    /// <summary>"Get started" command; its button is shown only when the command is set.</summary>
    public ICommand? GetStartedCommand
    {
        get => GetValue(GetStartedCommandProperty);
        set => SetValue(GetStartedCommandProperty, value);
    }

    public static readonly StyledProperty<string> UiLanguageProperty =
        AvaloniaProperty.Register<OrganizeExplainer, string>(nameof(UiLanguage), "en");

    public static readonly StyledProperty<bool> ReducedMotionProperty =
        AvaloniaProperty.Register<OrganizeExplainer, bool>(nameof(ReducedMotion));

    public static readonly StyledProperty<ICommand?> GetStartedCommandProperty =
        AvaloniaProperty.Register<OrganizeExplainer, ICommand?>(nameof(GetStartedCommand));

    /// <summary>Which of the four phases a frame falls in.</summary>
    public static int PhaseOf(double frame)
    {
        // The boundaries match PhaseStart: 203.9 gives 0, 204 gives 1, 672 or any later frame
        // gives 3, and a negative frame gives 0.
        if (frame < 204)
        {
            return 0;
        }

        return frame < 408 ? 1 : frame < 672 ? 2 : 3;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Ignores changes that arrive while Player is still unassigned.
        if (Player is null)
        {
            return;
        }

        if (change.Property == UiLanguageProperty)
        {
            ApplyLanguage();
        }
        else if (change.Property == ReducedMotionProperty && ReducedMotion)
        {
            // Only switching Reduced Motion on acts here. Switching it off leaves the player
            // paused until the user resumes.
            SetPlaying(false, PhaseStill[PhaseOf(Player.Frame)]); // hold the phase already visible
        }
    }

    private void ApplyLanguage()
    {
        // Keeps only the primary subtag, so "pt-BR" and "pt_br" become "pt". An unlisted code such
        // as "zh-TW" falls back to "en".
        var code = (UiLanguage ?? "en").Split(['-', '_'])[0].ToLowerInvariant();
        if (System.Array.IndexOf(Languages, code) < 0)
        {
            code = "en";
        }

        Player.Source = $"{AssetBase}selletix-organize_{code}.json";
    }

    /// <summary>Seeks, plays or pauses, and keeps the Pause/Resume icon in step with the player.</summary>
    private void SetPlaying(bool playing, double frame)
    {
        Player.Seek(frame);
        Player.IsPlaying = playing;
        // The visible icon names the action the button will take: Pause while playing, Play while
        // paused.
        IconPause.IsVisible = playing;
        IconPlay.IsVisible = !playing;
    }

    /// <summary>Pause/Resume the whole animation, from the top of the current phase when resuming.</summary>
    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (Player.IsPlaying)
        {
            SetPlaying(false, Player.Frame);
        }
        else
        {
            // Resuming restarts the current phase, so a player paused at frame 390 (phase 1)
            // resumes from 204.
            SetPlaying(true, PhaseStart[PhaseOf(Player.Frame)]);
        }

        (sender as Control)?.Focus();
    }

    /// <summary>
    /// Jumps to the phase a step button names by its index: to the top of that phase while playing,
    /// to its representative still frame while paused.
    /// </summary>
    private void OnStep(object sender, RoutedEventArgs e)
    {
        // The tags "0" to "3" on Step1–Step4 give the phase index. A sender without a numeric tag
        // is ignored.
        if (sender is not Control { Tag: string tag } || !int.TryParse(tag, out var index))
        {
            return;
        }

        // Leaves IsPlaying unchanged, so a paused player stays paused on the still frame. The
        // frame handler then moves the highlight.
        Player.Seek(Player.IsPlaying ? PhaseStart[index] : PhaseStill[index]);
    }

    private void UpdatePhase()
    {
        if (_steps is null || _nums is null || _progs is null)
        {
            return;
        }

        var frame = Player.Frame;
        var phase = PhaseOf(frame);

        // Classes are rewritten only when the phase changes, while the progress value below
        // updates on every frame.
        if (phase != _phase)
        {
            _phase = phase;

            for (var i = 0; i < 4; i++)
            {
                var active = i == phase;
                SetClass(_steps[i], "active", active);
                SetClass(_nums[i], "active", active);

                if (i > 0)
                {
                    // Num1 never takes "done". Each other number takes it when the phase is at or
                    // past its index: in phase 2, Num2 and Num3 carry it, and Num3 is also
                    // "active".
                    SetClass(_nums[i], "done", phase >= i);
                }

                _progs[i].IsVisible = active; // only the current step shows its progress
            }
        }

        // Frame 500 is in phase 2, so the value is (500 − 408) / 264 ≈ 0.35. Frames past 900 clamp
        // to 1.
        _progs[phase].Value = System.Math.Clamp((frame - PhaseStart[phase]) / PhaseLength[phase], 0, 1);
    }

    private static void SetClass(Control target, string name, bool on)
    {
        if (on)
        {
            // The Contains check keeps a class from being added twice. Removing an absent class
            // leaves the list unchanged.
            if (!target.Classes.Contains(name))
            {
                target.Classes.Add(name);
            }
        }
        else
        {
            target.Classes.Remove(name);
        }
    }
}
