/*
 * Runs the self-update flow behind a progress dialog. StartUpdateAsync either reuses an update
 * that is already staged or asks the update service to check for one and download it, reporting
 * percent progress through bound properties. It then applies the update and restarts. Every
 * outcome other than a restart ends with HasFailed set and a message, and all property changes are
 * sent to the UI thread. CancelCommand cancels the running download through the shared token
 * source and raises RequestClose with a false result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Interfaces;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Tells the dialog's owner whether the update finished when the dialog asks to close; the cancel
/// path always reports false.
/// </summary>
public class UpdateCompletedEventArgs : EventArgs
{
    public UpdateCompletedEventArgs(bool succeeded)
    {
        UpdateSucceeded = succeeded;
    }

    public bool UpdateSucceeded { get; }
}

public class UpdateProgressViewModel : BaseViewModel
{
    private readonly IVelopackUpdateService _updateService;
    /// <summary>
    /// Created anew by each StartUpdateAsync call. Before the first call it is null, and cancelling
    /// then only raises RequestClose.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ICommand? _cancelCommand;
    private double _progressValue;
    private string _progressMessage;
    private bool _isCompleted;
    private bool _hasFailed;
    private string _failureMessage;

    public UpdateProgressViewModel(IVelopackUpdateService updateService)
    {
        _updateService = updateService;
        _progressMessage = string.Empty;
        _failureMessage = string.Empty;
    }

    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    public string ProgressMessage
    {
        get => _progressMessage;
        set => SetProperty(ref _progressMessage, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }

    public bool HasFailed
    {
        get => _hasFailed;
        set => SetProperty(ref _hasFailed, value);
    }

    public string FailureMessage
    {
        get => _failureMessage;
        set => SetProperty(ref _failureMessage, value);
    }

    public event EventHandler<UpdateCompletedEventArgs>? RequestClose;

    /// <summary>
    /// Created once on first use and cached. Cancellation reaches StartUpdateAsync as an
    /// OperationCanceledException when the service honours the token.
    /// </summary>
    public ICommand CancelCommand => _cancelCommand ??= new RelayCommand(() =>
    {
        _cts?.Cancel();
        RequestClose?.Invoke(this, new UpdateCompletedEventArgs(false));
    });

    public async Task StartUpdateAsync()
    {
        _cts = new CancellationTokenSource();

        try
        {
            // Each reported percentage is posted to the UI thread, so a report of 42 shows
            // "Downloading update... 42%" with the bar at 42.
            var progress = new Progress<int>(p =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ProgressValue = p;
                    ProgressMessage = $"Downloading update... {p}%";
                });
            });

            // An update that is already downloaded and staged skips the download step;
            // otherwise the update is checked for and downloaded here.
            var ready = _updateService.HasPendingUpdate;
            if (ready)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressValue = 100;
                    ProgressMessage = "Update already downloaded.";
                });
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressMessage = "Downloading update...";
                    ProgressValue = 0;
                });

                // Returns whether an update is ready to apply; false leads to the no-package
                // failure below.
                ready = await _updateService.CheckAndPrepareUpdateAsync(progress, _cts.Token);
            }

            if (!ready)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    HasFailed = true;
                    FailureMessage = "No update package could be downloaded. Please try again later.";
                });
                return;
            }

            // This also replaces the "already downloaded" message on the staged path.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProgressValue = 100;
                ProgressMessage = "Update complete. Restarting...";
                IsCompleted = true;
            });

            // ApplyUpdateAndRestart normally never returns (it restarts the process); if it does,
            // surface a manual-restart failure.
            _updateService.ApplyUpdateAndRestart();
            // Reached only if ApplyUpdateAndRestart returns, which this flow treats as a failed
            // restart.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                HasFailed = true;
                FailureMessage = "The update could not be applied automatically. Please restart the application manually.";
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message. Any other exception, including one thrown by
            // ApplyUpdateAndRestart, shows the exception's message below.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                HasFailed = true;
                FailureMessage = "Update was cancelled.";
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                HasFailed = true;
                FailureMessage = ex.Message;
                ProgressMessage = "Update failed.";
            });
        }
    }
}
