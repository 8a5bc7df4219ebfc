/*
 * Drives the agent download page while the agent is not yet released: the visitor picks an
 * operating system (the one this app runs on is picked at first), the coming-soon pill names that
 * system, and an e-mail address can be left through INotifySignupService to hear when the agent
 * for it ships. The notify command runs only while idle, before a successful submit and when the
 * address passes a loose shape check; each setter that changes one of these makes it check again.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

public class AgentDownloadViewModel : BaseViewModel
{
    private const string Windows = "win";
    private const string MacOs = "mac";
    private const string Linux = "linux";

    private readonly INotifySignupService _notifySignupService;
    private readonly AsyncRelayCommand _notifyCommand;
    private string _selectedOs;
    private string _notifyEmail = string.Empty;
    private bool _isSubmitted;

    public AgentDownloadViewModel(INotifySignupService notifySignupService)
    {
        _notifySignupService = notifySignupService;
        _selectedOs = OperatingSystem.IsWindows() ? Windows
            : OperatingSystem.IsMacOS() ? MacOs
            : Linux;

        SelectOsCommand = new RelayCommand<string?>(SelectOs);
        _notifyCommand = new AsyncRelayCommand(SubmitAsync,
            () => !IsBusy && !IsSubmitted && MobileComingSoonViewModel.LooksLikeEmail(NotifyEmail));

        // The pill text is built from localized words, so a language switch re-announces it.
        Loc.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ComingSoonPill));
    }

    public bool IsWindowsSelected => _selectedOs == Windows;
    public bool IsMacOsSelected => _selectedOs == MacOs;
    public bool IsLinuxSelected => _selectedOs == Linux;

    /// <summary>Receives "win", "mac" or "linux" from the OS pills.</summary>
    public ICommand SelectOsCommand { get; }

    /// <summary>"Coming soon" followed by the name of the selected system.</summary>
    public string ComingSoonPill => $"{Loc.AgentSoonT} · {SelectedOsName}";

    public string NotifyEmail
    {
        get => _notifyEmail;
        set
        {
            if (SetProperty(ref _notifyEmail, value))
                _notifyCommand.NotifyCanExecuteChanged();
        }
    }

    public ICommand NotifyCommand => _notifyCommand;

    public bool IsSubmitted
    {
        get => _isSubmitted;
        private set
        {
            if (SetProperty(ref _isSubmitted, value))
                _notifyCommand.NotifyCanExecuteChanged();
        }
    }

    private string SelectedOsName => _selectedOs switch
    {
        Windows => Loc.AgentOsWin,
        MacOs => Loc.AgentOsMac,
        _ => Loc.AgentOsLinux
    };

    private void SelectOs(string? os)
    {
        // Only the three pill values are taken; anything else leaves the choice as it was.
        if (os is not (Windows or MacOs or Linux) || os == _selectedOs)
            return;
        _selectedOs = os;
        OnPropertyChanged(nameof(IsWindowsSelected));
        OnPropertyChanged(nameof(IsMacOsSelected));
        OnPropertyChanged(nameof(IsLinuxSelected));
        OnPropertyChanged(nameof(ComingSoonPill));
    }

    private async Task SubmitAsync()
    {
        IsBusy = true;
        _notifyCommand.NotifyCanExecuteChanged();
        try
        {
            // The sign-up names the system chosen on the page and this app's agent.
            if (await _notifySignupService.NotifyAsync(NotifyEmail.Trim(), Loc.Language, _selectedOs, "agent"))
                IsSubmitted = true;
        }
        finally
        {
            // A false result leaves the form open to retry.
            IsBusy = false;
            _notifyCommand.NotifyCanExecuteChanged();
        }
    }
}
