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
            logger.LogInformation("Could not update the breakpoints: {Message}", ex.Message);
        }
    }
}
