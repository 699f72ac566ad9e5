using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Extensions.Logging;
using QPad;
using QPad.Debugging;

namespace QPad.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends the tab's breakpoint lines to the attached debugger. A failure is
    /// only logged.
    /// </summary>
    private async Task SetBreakpointsOnDebuggerAsync(DebugSession session, IReadOnlyList<int> lines)
    {
        try
        {
            await session.SetBreakpointsAsync(lines);
        }
        catch (Exception ex) when (ex is DapException or IOException or InvalidOperationException)
        {
            // Other exception types are not caught and reach the caller.
            _logger.LogInformation("Could not update the breakpoints: {Message}", ex.Message);
        }
    }

    /// <summary>Flushes the session log and closes the window; the second pass through closing is let through.</summary>
    private async void ShutdownAndClose(object? sender, CancelEventArgs e)
    {
        if (_shuttingDown) return;          // second pass through Close
        // Closing is cancelled here so the awaited flush can finish first; Close() below raises
        // this handler again, and the flag lets that pass through.
        e.Cancel = true;
        _shuttingDown = true;
        // Running work on every tab is cancelled before state is saved, so nothing saved is still
        // changing.
        foreach (var t in AllTabs) t.Cts?.Cancel();
        _healthTimer.Stop();
        PersistSettings();
        PersistSession();
        await _log.FlushAsync();
        Close();
    }
}
