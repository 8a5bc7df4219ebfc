/*
 * Presents every modal interaction of the app as a frameless, theme-coloured card window owned by
 * the desktop main window, and opens native storage pickers for media files, folders and a PNG
 * save target. Public entry points post their work to the Avalonia UI thread and pass the outcome
 * back through a TaskCompletionSource; the synchronous variants block on that source instead of
 * awaiting it. Each card is built from the same helpers: a window, a rounded panel with an inner
 * stack, title and message blocks, and a button row, with colours looked up in the current theme
 * variant and hard-coded fallbacks. In result-returning dialogs, a button click sets the answer
 * and closes the window, and a Closed handler supplies a default only when no answer was set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Avalonia implementation of IDialogService. Shows dialogs as frameless, themed cards
/// (transparent system chrome with a rounded panel).
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Sticky dialogs that are currently on screen.
    /// </summary>
    private readonly List<Window> _activeStickyDialogs = new();
    /// <summary>
    /// Resolved on every access rather than cached. It is null when the application is not running
    /// under the classic desktop lifetime or has no main window yet, so every entry point checks it
    /// before building or showing anything.
    /// </summary>
    private static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Fire-and-forget: returns as soon as the work is queued on the UI thread. The card is shown
    /// only if a main window exists when that work runs, and the caller never learns when the card
    /// is dismissed.
    /// </summary>
    public void ShowMessage(string message, string title = "Information", string buttonText = "OK")
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (MainWindow != null) await ShowDialogAsync(title, message, MainWindow, buttonText);
        });
    }

    /// <summary>
    /// Shows a card that stays open until it is closed by the user or through the
    /// returned <see cref="IDialogHandle"/>.
    /// </summary>
    public IDialogHandle ShowStickyMessage(string message, string title = "Information")
    {
        // The handle is returned to the caller at once, before the window exists; the posted work
        // later attaches the window to it through SetWindow.
        var handle = new DialogHandle();
        Dispatcher.UIThread.Post(async () =>
        {
            if (MainWindow is null) return;
            var dialog = CreateDialogWindow(MainWindow);
            var panel = CreateDialogPanel();
            var content = GetDialogContent(panel);
            content.Children.Add(CreateDialogTitle(title));
            content.Children.Add(CreateDialogMessage(message));
            var buttonPanel = CreateButtonPanel();
            // MobClose supplies the localized caption; clicking only closes the card, and the
            // Closed handler registered below takes care of the list.
            var close = CreateStyledButton(LocalizationManager.Instance.MobClose, "primary", dialog.Close);
            close.HorizontalAlignment = HorizontalAlignment.Stretch;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            buttonPanel.Children.Add(close);
            content.Children.Add(buttonPanel);
            dialog.Content = panel;

            // Registering the removal before adding keeps the list limited to windows that are
            // still open, whichever way the card is closed.
            dialog.Closed += (_, _) => _activeStickyDialogs.Remove(dialog);
            _activeStickyDialogs.Add(dialog);

            // When SetWindow reports false, the card has been built and listed but is never shown,
            // because the method stops here before opening it.
            if (!handle.SetWindow(dialog)) return;

            // ShowDialog makes the card modal to the main window; its task finishes when the card
            // closes, which is all the posted work waits for.
            await dialog.ShowDialog(MainWindow);
        });
        return handle;
    }

    /// <summary>
    /// Same fire-and-forget path as ShowMessage, with the default caption on the single button.
    /// </summary>
    public void ShowError(string message, string title = "Error")
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (MainWindow != null) await ShowDialogAsync(title, message, MainWindow);
        });
    }

    /// <summary>
    /// Synchronous wrapper: queues the confirmation card on the UI thread and blocks the calling
    /// thread on GetResult until the user answers; with no main window the answer is false. The
    /// blocking wait can finish only after the UI thread has run the posted work, so the caller has
    /// to be on a different thread.
    /// </summary>
    public bool ShowConfirmation(string message, string title = "Confirmation")
    {
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            if (MainWindow != null)
            {
                var result = await ShowConfirmDialogAsync(title, message, MainWindow);
                tcs.SetResult(result);
            }
            else
                tcs.SetResult(false);
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The main-window check runs on the calling thread before posting, and the posted lambda reads
    /// MainWindow again when it runs on the UI thread. The result is awaited through the source, so
    /// any thread may call this.
    /// </summary>
    public async Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation")
    {
        if (MainWindow == null) return false;
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            var result = await ShowConfirmDialogAsync(title, message, MainWindow);
            tcs.SetResult(result);
        });
        return await tcs.Task;
    }

    /// <summary>
    /// Single-folder native picker. A cancelled picker yields an empty list and therefore null, and
    /// so does a folder that has no local file-system path.
    /// </summary>
    public async Task<string?> BrowseFolderAsync(string title = "Select a folder")
    {
        if (MainWindow == null) return null;

        var storageProvider = MainWindow.StorageProvider;
        var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });

        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Multi-select native file picker limited to one filter of photo and video extensions,
    /// labelled with a localized caption. Cancelling, or having no main window, returns an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<string>> PickMediaFilesAsync(string title = "Choose files")
    {
        if (MainWindow == null) return Array.Empty<string>();

        var storageProvider = MainWindow.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType(LocalizationManager.Instance.ImportChooseFiles)
                {
                    // Adding a format here only changes what the picker shows; the returned paths
                    // are passed on without any further check of their extension.
                    Patterns = new[]
                    {
                        "*.jpg", "*.jpeg", "*.png", "*.gif", "*.bmp", "*.webp",
                        "*.tiff", "*.tif", "*.heic", "*.heif", "*.raw", "*.cr2",
                        "*.nef", "*.arw", "*.dng",
                        "*.mp4", "*.mov", "*.avi", "*.mkv", "*.3gp", "*.m4v",
                        "*.wmv", "*.flv", "*.webm", "*.mpeg", "*.mpg", "*.mts",
                        "*.m2ts", "*.ts"
                    }
                }
            }
        };

        var files = await storageProvider.OpenFilePickerAsync(options);
        // Items that TryGetLocalPath cannot map to a local path are dropped, so the result may be
        // shorter than the selection; the Cast only removes nullability after the filter.
        return files
            .Select(f => f.TryGetLocalPath())
            .Where(p => p != null)
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Multi-select folder picker with the same local-path filtering as PickMediaFilesAsync; having
    /// no main window or cancelling the picker gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> PickFoldersAsync(string title = "Choose folders")
    {
        if (MainWindow == null) return Array.Empty<string>();
        var storageProvider = MainWindow.StorageProvider;
        var folders = await storageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = true });
        return folders
            .Select(f => f.TryGetLocalPath())
            .Where(p => p != null)
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Asks for a PNG save location, with .png as the default extension and the native overwrite
    /// prompt turned on. Returns null on cancel or when there is no main window; otherwise the open
    /// write stream goes to the caller, since nothing here disposes it.
    /// </summary>
    public async Task<Stream?> OpenSaveFileStreamAsync(string suggestedFileName)
    {
        if (MainWindow == null) return null;

        var storageProvider = MainWindow.StorageProvider;
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            DefaultExtension = ".png",
            ShowOverwritePrompt = true,
            FileTypeChoices = new List<FilePickerFileType>
            {
                new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } }
            }
        });

        return file is null ? null : await file.OpenWriteAsync();
    }

    /// <summary>
    /// Blocking counterpart of ShowListSelectionAsync, with the same cross-thread requirement as
    /// ShowConfirmation. The result is the zero-based index of the clicked item; with no main
    /// window it is 0, which cannot be told apart from choosing the first item.
    /// </summary>
    public int ShowListSelection(string title, List<string> items, string? message = null)
    {
        var tcs = new TaskCompletionSource<int>();
        Dispatcher.UIThread.Post(async () =>
        {
            if (MainWindow != null)
            {
                var result = await ShowListSelectionDialogAsync(title, items, message, MainWindow);
                tcs.SetResult(result);
            }
            else
                tcs.SetResult(0);
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Unlike the other entry points, this does not post to the dispatcher: it builds and shows the
    /// window on the calling thread, so it has to be awaited from the UI thread.
    /// </summary>
    public async Task DisplayMessageAsync(string title, string message)
    {
        if (MainWindow != null)
            await ShowDialogAsync(title, message, MainWindow);
    }

    /// <summary>
    /// Returns 0 without a main window. Through the dialog's Closed handler it also returns 0 when
    /// the card is closed without a click, the same value as picking the first item.
    /// </summary>
    public async Task<int> ShowListSelectionAsync(string title, List<string> items, string? message = null)
    {
        if (MainWindow is null) return 0;
        var tcs = new TaskCompletionSource<int>();
        Dispatcher.UIThread.Post(async () =>
        {
            var result = await ShowListSelectionDialogAsync(title, items, message, MainWindow);
            tcs.SetResult(result);
        });
        return await tcs.Task;
    }

    /// <summary>
    /// Returns null without a main window, on Cancel and when the card is closed; otherwise the
    /// user's choice between naming a new device and picking one of existingDevices.
    /// </summary>
    public async Task<DeviceIdentityResult?> ShowDeviceIdentityDialogAsync(
        string title, string message, string newDeviceOptionLabel, string suggestedName,
        List<(string Id, string Name)> existingDevices)
    {
        if (MainWindow is null) return null;
        var tcs = new TaskCompletionSource<DeviceIdentityResult?>();
        Dispatcher.UIThread.Post(async () =>
        {
            var result = await ShowDeviceIdentityDialogCoreAsync(title, message, newDeviceOptionLabel, suggestedName, existingDevices, MainWindow);
            tcs.SetResult(result);
        });
        return await tcs.Task;
    }

    // ---------------------------------------------------------------------
    //  Themed, frameless dialog core
    // ---------------------------------------------------------------------

    /// <summary>
    /// Frameless window whose only chrome is its rounded card; transparent system
    /// background keeps the rounded corners and shadow intact.
    /// </summary>
    private static Window CreateDialogWindow(Window parent)
    {
        // SizeToContent makes the window exactly as large as the card plus its 20-pixel margin,
        // and the transparent background and hint let that margin show the card's shadow instead
        // of a filled rectangle. CenterOwner positions the window over the one passed to
        // ShowDialog.
        var window = new Window
        {
            SystemDecorations = SystemDecorations.None,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Background = Brushes.Transparent,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            Topmost = false
        };
        return window;
    }

    /// <summary>Shadowed, rounded card panel hosting all dialog content.</summary>
    private static Border CreateDialogPanel()
    {
        // Theme lookups fall back to fixed colours when a resource is absent, so the card still
        // renders when the theme does not define these keys.
        var background = FindBrush("ModalBg", new SolidColorBrush(Color.Parse("#1A0E2E")));
        var border = FindBrush("BorderCol", new SolidColorBrush(Color.Parse("#1AFFFFFF")));
        var glow = FindBoxShadows("CardGlow");

        // Every dialog adds its children to this stack, and GetDialogContent casts the Border's
        // Child back to it, so it must stay the Border's direct child.
        var content = new StackPanel { Spacing = 20 };

        // MaxWidth 460 caps the card so that long messages wrap instead of widening the window.
        // Callers may still set a fixed Width below that cap, as the device dialog does with 420.
        var panel = new Border
        {
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(28),
            Margin = new Thickness(20),
            BoxShadow = glow,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        return panel;
    }

    /// <summary>Returns the inner content stack of a dialog card (created by <see cref="CreateDialogPanel"/>).</summary>
    private static StackPanel GetDialogContent(Border panel) => (StackPanel)panel.Child!;

    /// <summary>
    /// Looks the key up in the application resources for the active theme variant. A missing key,
    /// or no application, gives the fallback, but a resource that exists and is not a brush gives
    /// null rather than the fallback; callers that add ! rely on their keys holding brushes.
    /// </summary>
    private static IBrush? FindBrush(string key, IBrush? fallback = null)
    {
        if (Application.Current is null) return fallback;
        return Application.Current.TryFindResource(key, Application.Current.ActualThemeVariant, out var value)
            ? value as IBrush
            : fallback;
    }

    /// <summary>
    /// Same lookup for a shadow set. Anything that is not a BoxShadows value, including a missing
    /// key, yields the default value.
    /// </summary>
    private static BoxShadows FindBoxShadows(string key)
    {
        if (Application.Current is null) return default;
        return Application.Current.TryFindResource(key, Application.Current.ActualThemeVariant, out var value)
            && value is BoxShadows shadows
            ? shadows
            : default;
    }

    private static TextBlock CreateDialogTitle(string title)
    {
        var headline = FindBrush("TextCol", Brushes.White);
        return new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = headline,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    private static TextBlock CreateDialogMessage(string message)
    {
        var bodyText = FindBrush("TextMid", Brushes.White);
        return new TextBlock
        {
            Text = message,
            FontSize = 14,
            Foreground = bodyText,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
        };
    }

    /// <summary>
    /// Right-aligned by default so button rows sit at the card's trailing edge; single-button
    /// dialogs override this with Stretch.
    /// </summary>
    private static StackPanel CreateButtonPanel() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 12,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>Themed button carrying the given style class ("primary"/"ghost").</summary>
    private static Button CreateStyledButton(string text, string styleClass, Action onClick)
    {
        // The look comes from styles that select on the added class, and the click arguments are
        // ignored, so callers pass plain actions such as dialog.Close.
        var button = new Button { Content = text };
        button.Classes.Add(styleClass);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Single-button card used by ShowMessage, ShowError and DisplayMessageAsync. Both the button
    /// and its row are stretched so the one button spans the card's width, and the task finishes
    /// when the window closes, by the button or otherwise.
    /// </summary>
    private static async Task ShowDialogAsync(string title, string message, Window parent, string buttonText = "OK")
    {
        var dialog = CreateDialogWindow(parent);
        var panel = CreateDialogPanel();
        var content = GetDialogContent(panel);

        content.Children.Add(CreateDialogTitle(title));
        content.Children.Add(CreateDialogMessage(message));

        var buttonPanel = CreateButtonPanel();
        var ok = CreateStyledButton(buttonText, "primary", dialog.Close);
        ok.HorizontalAlignment = HorizontalAlignment.Stretch;
        buttonPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        buttonPanel.Children.Add(ok);
        content.Children.Add(buttonPanel);

        dialog.Content = panel;
        await dialog.ShowDialog(parent);
    }

    /// <summary>
    /// Two-button yes/no card. Each button sets the answer before closing, so by the time Closed
    /// runs the task is complete and its false fallback is skipped; closing any other way answers
    /// false.
    /// </summary>
    private static async Task<bool> ShowConfirmDialogAsync(string title, string message, Window parent)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = CreateDialogWindow(parent);
        var panel = CreateDialogPanel();
        var content = GetDialogContent(panel);

        content.Children.Add(CreateDialogTitle(title));
        content.Children.Add(CreateDialogMessage(message));

        var buttonPanel = CreateButtonPanel();
        var cancel = CreateStyledButton(LocalizationManager.Instance.MobNo, "ghost", () =>
        {
            tcs.SetResult(false);
            dialog.Close();
        });
        // IsCancel ties Escape to the No button and IsDefault ties Enter to Yes, so keyboard
        // answers go through the same handlers as clicks.
        cancel.IsCancel = true;
        var confirm = CreateStyledButton(LocalizationManager.Instance.MobYes, "primary", () =>
        {
            tcs.SetResult(true);
            dialog.Close();
        });
        confirm.IsDefault = true;
        buttonPanel.Children.Add(cancel);
        buttonPanel.Children.Add(confirm);
        content.Children.Add(buttonPanel);

        dialog.Closed += (_, _) =>
        {
            if (!tcs.Task.IsCompleted) tcs.SetResult(false);
        };
        dialog.Content = panel;
        await dialog.ShowDialog(parent);
        // ShowDialog completes on close, and by then a handler has set the result, so this await
        // returns without waiting further.
        return await tcs.Task;
    }

    // ---------------------------------------------------------------------
    //  Welcome / language picker
    // ---------------------------------------------------------------------

    public async Task<string?> ShowLanguagePickerAsync()
    {
        // Captures the main window once, so the posted work uses the same instance that passed the
        // null check. Returns null when there is no main window or when the picker is closed
        // without Continue.
        var parent = MainWindow;
        if (parent is null) return null;
        var tcs = new TaskCompletionSource<string?>();
        Dispatcher.UIThread.Post(async () =>
        {
            var result = await ShowLanguagePickerDialogAsync(parent);
            tcs.SetResult(result);
        });
        return await tcs.Task;
    }

    /// <summary>
    /// Builds the language card: a chip, a title, a subtitle, a two-column grid of language cards,
    /// a Continue button and a hint. Clicking a language card switches the app's language at once
    /// and re-renders this card's text; Continue or Enter returns the selected code.
    /// </summary>
    private static async Task<string?> ShowLanguagePickerDialogAsync(Window parent)
    {
        var tcs = new TaskCompletionSource<string?>();
        var dialog = CreateDialogWindow(parent);
        var loc = LocalizationManager.Instance;
        var primaryText = FindBrush("TextCol", Brushes.White);
        var bodyText = FindBrush("TextMid", Brushes.LightGray);
        var mutedText = FindBrush("TextDim", Brushes.Gray);
        var accent = FindBrush("BrandMagentaBrush", new SolidColorBrush(Color.Parse("#DB2777")))!;
        // A theme brush is used when present; otherwise the gradient helpers supply one, so the
        // selected card and the title suffix always have a brush.
        var brandGrad = FindBrush("BrandGrad") ?? BrandGradient();
        var brandGradSoft = FindBrush("BrandGradSoft") ?? SelectedCardGradient();
        var cardBg = FindBrush("CardBackgroundBrush", new SolidColorBrush(Color.Parse("#14FFFFFF")))!;
        var cardBorder = FindBrush("BorderCol", new SolidColorBrush(Color.Parse("#1AFFFFFF")))!;

        var styledDialog = new StackPanel { Spacing = 18 };

        // Built here instead of through CreateDialogPanel because this card needs a larger radius,
        // more padding and a 560 MaxWidth. It still takes its background, border and shadow from
        // the same theme keys.
        var languagePanel = new Border
        {
            Background = FindBrush("ModalBg", new SolidColorBrush(Color.Parse("#1A0E2E"))),
            BorderBrush = cardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(40, 30, 40, 28),
            Margin = new Thickness(20),
            BoxShadow = FindBoxShadows("CardGlow"),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = styledDialog,
        };

        // Welcome pill chip.
        var welcomeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1.5,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var welcomeChip = new Border
        {
            Background = brandGradSoft,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new TextBlock { Text = "🌐", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                    welcomeText
                }
            }
        };
        styledDialog.Children.Add(welcomeChip);

        // Title with the last word rendered in the brand gradient.
        var titlePrefix = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold, Foreground = primaryText };
        // The title is split across two blocks so that only the final word gets the gradient
        // brush; the WrapPanel lets the suffix drop to a new line when the title is too wide.
        var titleSuffix = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold, Foreground = brandGrad };
        var titlePanel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { titlePrefix, titleSuffix }
        };
        styledDialog.Children.Add(titlePanel);

        var subtitleText = new TextBlock
        {
            FontSize = 14,
            Foreground = bodyText,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        styledDialog.Children.Add(subtitleText);

        // ---- Language grid -------------------------------------------------
        var selected = loc.Language;
        // One entry per supported language in display order, kept so that ApplyCardStyles can
        // restyle every card after each selection. DefaultText is null on every card except the
        // one selected when the dialog opened.
        var cards = new List<(string Code, Border Card, Border CheckBg, Border CheckDot, TextBlock? DefaultText)>();

        // Three auto rows by two columns give six cells, which languages fill left to right, top
        // to bottom.
        var languageGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        var continueText = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        var hintText = new TextBlock
        {
            FontSize = 12,
            Foreground = mutedText,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };

        // Recomputes every card's look from the captured selected variable. The active card gets
        // the gradient border and soft gradient fill, an accent-coloured ring and the only visible
        // dot. The loop then refreshes the Default badge text, which stays on the card that was
        // selected when the dialog opened.
        void ApplyCardStyles()
        {
            foreach (var (code, card, checkBg, checkDot, _) in cards)
            {
                var active = code == selected;
                card.BorderBrush = active ? brandGrad : cardBorder;
                card.Background = active ? brandGradSoft : cardBg;
                checkBg.BorderBrush = active ? accent : cardBorder;
                checkDot.IsVisible = active;
            }

            foreach (var (code, _, _, _, defaultText) in cards)
            {
                if (defaultText is null) continue;
                defaultText.Text = loc.LangPickDefault;
            }
        }

        // Runs on every card click and once before the dialog opens. It sets loc.Language first
        // and only then reads the loc strings, so the texts are taken after the switch; the switch
        // remains in place if the dialog is later closed without Continue.
        void ApplyLanguage(string code)
        {
            selected = code;
            loc.Language = code;
            // Re-render all visible text in the newly-selected language so the
            // user sees the app's new copy without closing the dialog.
            welcomeText.Text = loc.LangPickWelcome.ToUpperInvariant();
            var parts = loc.LangPickTitle;
            // Splits the localized title at its last space. For "Choose your language" the space
            // is at index 11, giving the prefix "Choose your " and the suffix "language"; a title
            // with no space leaves the prefix empty and puts the whole text in the gradient
            // suffix.
            var space = parts.LastIndexOf(' ');
            titlePrefix.Text = space < 0 ? "" : parts.Substring(0, space + 1);
            titleSuffix.Text = space < 0 ? parts : parts.Substring(space + 1);
            subtitleText.Text = loc.LangPickSubtitle;
            continueText.Text = loc.LangPickContinue;
            hintText.Text = loc.LangPickHint;
            ApplyCardStyles();
        }

        var index = 0;
        foreach (var lang in LocalizationManager.SupportedLanguages)
        {
            var code = lang.Code;
            var (card, checkBg, checkDot, defaultText) =
                BuildLanguageCard(lang, isDefault: code == selected, () => ApplyLanguage(code));
            // Maps a position to a cell. Index 3 gives row 1, column 1 and the margin (6, 0, 0,
            // 12): the inner margins of 6 on each column add up to a 12-pixel gutter, and rows 0
            // and 1 keep a 12-pixel gap below while the third row has none.
            var row = index / 2;
            var column = index % 2;
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            card.Margin = new Thickness(column == 0 ? 0 : 6, 0, column == 0 ? 6 : 0, row < 2 ? 12 : 0);
            languageGrid.Children.Add(card);
            cards.Add((code, card, checkBg, checkDot, defaultText));
            index++;
        }
        styledDialog.Children.Add(languageGrid);

        // ---- Continue button ----------------------------------------------
        var continueButton = new Border
        {
            Background = brandGrad,
            CornerRadius = new CornerRadius(12),
            Height = 50,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    continueText,
                    new TextBlock { Text = "→", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }
                }
            }
        };
        continueText.Foreground = Brushes.White;

        // Guarded by IsCompleted because both the pointer handler and the Enter key can reach it,
        // and a second SetResult would throw.
        void SubmitSelection()
        {
            if (tcs.Task.IsCompleted) return;
            tcs.SetResult(selected);
            dialog.Close();
        }

        // A Border has no Click event, so a left-button press stands in for one; presses with
        // other buttons are ignored.
        continueButton.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(continueButton).Properties.IsLeftButtonPressed)
                SubmitSelection();
        };

        // The handler sits on the window rather than the Continue border, so Enter pressed
        // anywhere in the dialog submits.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) SubmitSelection();
        };

        styledDialog.Children.Add(continueButton);
        styledDialog.Children.Add(hintText);

        // Fills in every text and marks the initial card before the first render; this also sets
        // loc.Language to the value it already has.
        ApplyLanguage(selected); // populate title/subtitle/buttons for the initial language

        // Closing without Continue returns null; after SubmitSelection the task is already
        // complete and this does nothing.
        dialog.Closed += (_, _) => { if (!tcs.Task.IsCompleted) tcs.SetResult(null); };
        dialog.Content = languagePanel;
        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }

    /// <summary>
    /// Fallback for the BrandGrad resource: a horizontal gradient across the element's own bounds,
    /// from relative point (0,0) to (1,0).
    /// </summary>
    private static LinearGradientBrush BrandGradient()
    {
        var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
        grad.GradientStops.Add(new GradientStop(Color.Parse("#F472B6"), 0));
        grad.GradientStops.Add(new GradientStop(Color.Parse("#8B5CF6"), 1));
        return grad;
    }

    /// <summary>
    /// Fallback for BrandGradSoft, running diagonally from the top-left corner to the bottom-right
    /// corner of the element.
    /// </summary>
    private static LinearGradientBrush SelectedCardGradient()
    {
        var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        grad.GradientStops.Add(new GradientStop(Color.Parse("#FDF2F8"), 0));
        grad.GradientStops.Add(new GradientStop(Color.Parse("#F5F3FF"), 1));
        return grad;
    }

    /// <summary>
    /// Builds one selectable language card and returns the pieces the caller restyles. The card
    /// starts in its unselected look with the dot hidden, and ApplyCardStyles applies the selected
    /// state. Brushes are looked up again for each card, with the same keys and fallbacks as the
    /// caller uses.
    /// </summary>
    private static (
        Border Card,
        Border CheckBg,
        Border CheckDot,
        TextBlock? DefaultText) BuildLanguageCard(
        PhotoCleaner.Avalonia.Models.AppLanguage language,
        bool isDefault,
        Action onSelect)
    {
        var primaryText = FindBrush("TextCol", Brushes.White);
        var mutedText = FindBrush("TextDim", Brushes.Gray);
        var accent = FindBrush("BrandMagentaBrush", new SolidColorBrush(Color.Parse("#DB2777")));
        var brandGrad = FindBrush("BrandGrad") ?? BrandGradient();
        var brandGradSoft = FindBrush("BrandGradSoft") ?? SelectedCardGradient();
        var cardBg = FindBrush("CardBackgroundBrush", new SolidColorBrush(Color.Parse("#14FFFFFF")));
        var cardBorder = FindBrush("BorderCol", new SolidColorBrush(Color.Parse("#1AFFFFFF")))!;

        var checkDot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = brandGrad,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        var checkBg = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            BorderBrush = cardBorder,
            VerticalAlignment = VerticalAlignment.Center,
            Child = checkDot,
        };

        var nativeName = new TextBlock
        {
            Text = language.NativeName,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = primaryText,
        };
        var codeText = new TextBlock
        {
            Text = language.Code.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1,
            Foreground = mutedText,
        };
        var codeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        codeRow.Children.Add(codeText);
        // Only the card marked as default gets the badge, and its text block is returned so that
        // the caller can refresh it.
        TextBlock? defaultText = null;
        if (isDefault)
        {
            defaultText = new TextBlock
            {
                Text = LocalizationManager.Instance.LangPickDefault,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = accent,
            };
            codeRow.Children.Add(new Border
            {
                Background = brandGradSoft,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 1),
                Child = defaultText,
            });
        }
        var nameStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        nameStack.Children.Add(nativeName);
        nameStack.Children.Add(codeRow);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        row.Children.Add(checkBg);
        row.Children.Add(nameStack);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1.5),
            BorderBrush = cardBorder,
            Background = cardBg,
            Padding = new Thickness(14),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
        };

        // The handler is on the outer Border, so a left-button press anywhere on the card, padding
        // included, selects it.
        card.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                onSelect();
        };

        return (card, checkBg, checkDot, defaultText);
    }

    /// <summary>
    /// Lays out every item as a button in one horizontal row, the first in the ghost style and the
    /// rest as primary, and returns the index of the clicked item. Closing the card any other way
    /// gives 0, the same as clicking the first item.
    /// </summary>
    private static async Task<int> ShowListSelectionDialogAsync(string title, List<string> items, string? message, Window parent)
    {
        var tcs = new TaskCompletionSource<int>();
        var dialog = CreateDialogWindow(parent);
        var panel = CreateDialogPanel();
        var content = GetDialogContent(panel);

        content.Children.Add(CreateDialogTitle(title));
        if (!string.IsNullOrEmpty(message)) content.Children.Add(CreateDialogMessage(message));

        var buttonPanel = CreateButtonPanel();
        for (var i = 0; i < items.Count; i++)
        {
            // A for-loop variable is shared by all iterations, so without this copy every handler
            // would report items.Count; the copy gives each handler its own position.
            var idx = i;
            var styleClass = i == 0 ? "ghost" : "primary";
            var button = CreateStyledButton(items[i], styleClass, () =>
            {
                tcs.SetResult(idx);
                dialog.Close();
            });
            buttonPanel.Children.Add(button);
        }
        content.Children.Add(buttonPanel);

        dialog.Closed += (_, _) => { if (!tcs.Task.IsCompleted) tcs.SetResult(0); };
        dialog.Content = panel;
        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }

    /// <summary>
    /// Builds a card where the user either names a new device or picks one of existingDevices. With
    /// no existing devices the dropdown is left out and only the name box appears, so confirming
    /// always produces the new-device result.
    /// </summary>
    private static async Task<DeviceIdentityResult?> ShowDeviceIdentityDialogCoreAsync(
        string title, string message, string newDeviceOptionLabel, string suggestedName,
        List<(string Id, string Name)> existingDevices, Window parent)
    {
        var tcs = new TaskCompletionSource<DeviceIdentityResult?>();
        var dialog = CreateDialogWindow(parent);
        var panel = CreateDialogPanel();
        panel.Width = 420;
        var content = GetDialogContent(panel);

        content.Children.Add(CreateDialogTitle(title));
        if (!string.IsNullOrEmpty(message)) content.Children.Add(CreateDialogMessage(message));

        ComboBox? combo = null;
        if (existingDevices.Count > 0)
        {
            // Index 0 is the new-device option and index i maps to existingDevices[i - 1]; the
            // confirm handler relies on this offset.
            var items = new List<string> { newDeviceOptionLabel };
            items.AddRange(existingDevices.Select(d => d.Name));
            combo = new ComboBox
            {
                ItemsSource = items,
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            content.Children.Add(combo);
        }

        var nameLabel = CreateDialogMessage(LocalizationManager.Instance.MobDeviceNameLabel);
        var nameBox = new TextBox { Text = suggestedName, HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(nameLabel);
        content.Children.Add(nameBox);

        if (combo is not null)
        {
            // The name field applies only to a new device, so it is hidden while an existing
            // device is selected; an index of -1 (nothing selected) counts as new.
            combo.SelectionChanged += (_, _) =>
            {
                var isNew = combo.SelectedIndex <= 0;
                nameLabel.IsVisible = isNew;
                nameBox.IsVisible = isNew;
            };
        }

        var buttonPanel = CreateButtonPanel();
        var cancel = CreateStyledButton(LocalizationManager.Instance.DelCancel, "ghost", () =>
        {
            // TrySetResult keeps repeated clicks from throwing, and the Closed handler then finds
            // the task already complete.
            tcs.TrySetResult(null);
            dialog.Close();
        });
        buttonPanel.Children.Add(cancel);

        var confirm = CreateStyledButton(LocalizationManager.Instance.MobDeviceIdentityConfirm, "primary", () =>
        {
            // Example: with two existing devices and index 2 selected, the result carries false
            // with existingDevices[1]'s Id and Name. Index 0, or no dropdown at all, gives true,
            // no id, and the trimmed typed name, or suggestedName when the box is blank.
            var selectedIndex = combo?.SelectedIndex ?? 0;
            DeviceIdentityResult result = selectedIndex <= 0
                ? new DeviceIdentityResult(true, null,
                    string.IsNullOrWhiteSpace(nameBox.Text) ? suggestedName : nameBox.Text!.Trim())
                : new DeviceIdentityResult(false,
                    existingDevices[selectedIndex - 1].Id,
                    existingDevices[selectedIndex - 1].Name);
            tcs.TrySetResult(result);
            dialog.Close();
        });
        buttonPanel.Children.Add(confirm);

        content.Children.Add(buttonPanel);

        // Closing the card by any other means returns null, the same as Cancel.
        dialog.Closed += (_, _) => { if (!tcs.Task.IsCompleted) tcs.SetResult(null); };
        dialog.Content = panel;
        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }

    // ---------------------------------------------------------------------
    //  Terms of service
    // ---------------------------------------------------------------------

    public async Task<bool> ShowTermsOfServiceAsync(string termsUrl, string termsVersion)
    {
        // Returns false without a main window; otherwise returns the answer from the card, which
        // only closes through Accept or Decline.
        var parent = MainWindow;
        if (parent is null) return false;
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            var result = await ShowTermsOfServiceDialogAsync(termsUrl, termsVersion, parent);
            tcs.SetResult(result);
        });
        return await tcs.Task;
    }

    /// <summary>
    /// Card asking the user to accept the terms, with a message, a link to termsUrl, an optional
    /// version line, a checkbox and Accept/Decline buttons. Accept stays disabled until the box is
    /// ticked and checks it again when pressed. The decided flag makes the window refuse every
    /// close that does not come from one of the two buttons.
    /// </summary>
    private static async Task<bool> ShowTermsOfServiceDialogAsync(string termsUrl, string termsVersion, Window parent)
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = CreateDialogWindow(parent);
        var panel = CreateDialogPanel();
        var content = GetDialogContent(panel);

        var locale = LocalizationManager.Instance;

        // Set by Accept and Decline just before they close the window; the Closing handler reads
        // it to let that close through.
        var decided = false;

        content.Children.Add(CreateDialogTitle(locale.TosTitle));
        content.Children.Add(CreateDialogMessage(locale.TosMessage));
        content.Children.Add(CreateTermsLink(termsUrl));

        // The version line is left out when termsVersion is blank; otherwise the localized
        // TosVersion text is used as a composite format string with the version as argument {0}.
        if (!string.IsNullOrWhiteSpace(termsVersion))
        {
            content.Children.Add(new TextBlock
            {
                Text = string.Format(locale.TosVersion, termsVersion),
                FontSize = 12,
                Foreground = FindBrush("TextDim", Brushes.Gray),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var checkBox = new CheckBox
        {
            Content = new TextBlock
            {
                Text = locale.TosCheck,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FindBrush("TextCol", Brushes.White),
            }
        };

        var accept = CreateStyledButton(locale.TosAccept, "primary", Accept);
        accept.IsEnabled = false;
        accept.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Unticking disables Accept again, and only a definite true enables it, so the checkbox's
        // null third state keeps it disabled.
        checkBox.IsCheckedChanged += (_, _) => accept.IsEnabled = checkBox.IsChecked == true;
        content.Children.Add(checkBox);

        var buttonPanel = CreateButtonPanel();
        buttonPanel.HorizontalAlignment = HorizontalAlignment.Stretch;

        var decline = CreateStyledButton(locale.TosDecline, "ghost", Decline);
        decline.HorizontalAlignment = HorizontalAlignment.Left;
        buttonPanel.Children.Add(decline);
        buttonPanel.Children.Add(accept);
        content.Children.Add(buttonPanel);

        // Window close button/Esc don't go through Decline/Accept, so closing is refused
        // until the user picks one explicitly.
        dialog.Closing += (_, e) =>
        {
            if (!decided) e.Cancel = true;
        };

        dialog.Closed += (_, _) =>
        {
            // A fallback only: with the Closing guard in place the window closes after Accept or
            // Decline, which have already set the result.
            if (!tcs.Task.IsCompleted) tcs.SetResult(false);
        };
        dialog.Content = panel;
        await dialog.ShowDialog(parent);
        return await tcs.Task;

        // Local functions declared after the return are still in scope above it and capture
        // checkBox, decided, tcs and dialog. decided must be set before Close, because Close
        // raises Closing, which would otherwise cancel it.
        void Accept()
        {
            if (checkBox.IsChecked != true) return;
            decided = true;
            tcs.SetResult(true);
            dialog.Close();
        }
        void Decline()
        {
            decided = true;
            tcs.SetResult(false);
            dialog.Close();
        }
    }

    /// <summary>
    /// Builds the inline terms line: a plain label followed by a borderless, underlined button,
    /// placed in a WrapPanel so it breaks onto two lines in a narrow card.
    /// </summary>
    private static Control CreateTermsLink(string termsUrl)
    {
        var locale = LocalizationManager.Instance;
        var accent = FindBrush("BrandMagentaBrush", Brushes.DeepPink);

        // Hyperlink-style button: underlined accent text with no fill or border.
        var label = new TextBlock
        {
            Text = locale.TosLink,
            Foreground = FindBrush("TextMid", Brushes.White),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var link = new Button
        {
            Content = new TextBlock
            {
                Text = locale.TosLinkHere,
                TextDecorations = TextDecorations.Underline,
                Foreground = accent,
                FontSize = 14,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hands termsUrl to ShellCommands.Start with UseShellExecute set. Any exception from the
        // launch is caught and discarded, so a failed launch leaves the card as it was.
        link.Click += (_, _) =>
        {
            try
            {
                ShellCommands.Start(new ProcessStartInfo { FileName = termsUrl, UseShellExecute = true });
            }
            catch { }
        };

        return new WrapPanel { Orientation = Orientation.Horizontal, Children = { label, link } };
    }
}
