/*
 * Builds a small WPF window whose two buttons open the trace log viewer on the live log or on what
 * ReadLog returns, and hooks the log into the window's system menu once the window has a handle.
 * Before the message loop starts, it writes one info entry, one RPC entry, one exception entry and
 * one item that is opened, updated and closed.
 */
using ClinSchd.Infrastructure.TraceLog.Classes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TraceLogExample
{
    /// <summary>
    /// A host window: it logs one entry of each kind, adds "Show Trace Log" to its system menu,
    /// and opens the live log or a saved copy of it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application application = new Application();
            // Logging is switched on before any entry is written or any viewer is opened.
            vseTraceLog.LogEnabled();

            Button viewLog = new Button { Content = "View Log", Margin = new Thickness(8) };
            viewLog.Click += (sender, e) => vseTraceLog.ViewLog();
            Button viewSavedLog = new Button { Content = "View Saved Log", Margin = new Thickness(8) };
            viewSavedLog.Click += (sender, e) => vseTraceLog.ViewExternalLog(vseTraceLog.ReadLog(), "Saved Trace Log");
            StackPanel panel = new StackPanel();
            panel.Children.Add(viewLog);
            panel.Children.Add(viewSavedLog);
            Window window = new Window { Title = "Trace Log Example", Width = 300, SizeToContent = SizeToContent.Height, Content = panel };
            // WindowInteropHelper returns a zero handle until the native window exists, so the
            // system menu hook waits for SourceInitialized.
            window.SourceInitialized += (sender, e) => vseTraceLog.AttachToSystemMenu(new WindowInteropHelper(window).Handle);

            vseTraceLog.LogInfo("Program", "Main", "Started");
            // Parameters are keyed by position, and the tests show this same response string split
            // into the rows "row1" and "row2".
            vseTraceLog.LogRPCInfo("GET USER INFO", new Dictionary<int, object> { { 1, "user" } }, "row1\x1erow2\x1f",
                new List<TimeSpan?> { TimeSpan.FromMilliseconds(120) });
            try
            {
                throw new InvalidOperationException("Example failure", new ArgumentException("Example cause"));
            }
            catch (Exception ex)
            {
                vseTraceLog.LogException("Program", "Main", ex);
            }
            // The nullable number from LogItemOpen is what the later update and close calls use to
            // find the same item.
            int? itemNo = vseTraceLog.Instance.LogItemOpen("Program", "Load", "Loading");
            vseTraceLog.Instance.LogItemUpdate(itemNo, "Half way");
            vseTraceLog.Instance.LogItemClose(itemNo, "Loaded");

            application.Run(window);
        }
    }
}
