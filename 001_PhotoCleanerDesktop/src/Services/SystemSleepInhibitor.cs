/*
 * Keeps the computer awake while held: on Windows through SetThreadExecutionState, on macOS by
 * running a caffeinate child process, and on other systems it does nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PhotoCleaner.Desktop.Services;

public sealed class SystemSleepInhibitor : ISystemSleepInhibitor
{
    const uint EsContinuous = 0x80000000;
    const uint EsSystemRequired = 0x00000001;

    /// <summary>
    /// 1 while held and 0 otherwise; Interlocked.Exchange makes repeated Acquire or Release calls
    /// no-ops, so one Release undoes any number of Acquires.
    /// </summary>
    int _held;
    Process? _caffeinate;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint SetThreadExecutionState(uint esFlags);

    public void Acquire()
    {
        if (Interlocked.Exchange(ref _held, 1) == 1)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            // ES_CONTINUOUS keeps the system-required flag in force until Release resets it by
            // passing ES_CONTINUOUS alone.
            SetThreadExecutionState(EsContinuous | EsSystemRequired);
        }
        else if (OperatingSystem.IsMacOS())
        {
            try
            {
                // caffeinate -i blocks idle sleep and -s blocks system sleep on AC power, for as
                // long as the process runs.
                _caffeinate = Process.Start(new ProcessStartInfo("caffeinate", "-is")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
            }
            catch
            {
                _caffeinate = null;
            }
        }
    }

    public void Release()
    {
        if (Interlocked.Exchange(ref _held, 0) == 0)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            SetThreadExecutionState(EsContinuous);
        }
        else if (OperatingSystem.IsMacOS())
        {
            try
            {
                _caffeinate?.Kill();
            }
            catch
            {
            }
            finally
            {
                // Dispose and the reset to null run even when Kill throws, for example if the
                // process has already exited.
                _caffeinate?.Dispose();
                _caffeinate = null;
            }
        }
    }
}
