/*
 * Gates logging on an enabled flag and queues entries into one long-lived TraceLogViewModel. The
 * flag starts from the "/trace" command-line switch. The entries are shown in a single reusable
 * TraceLogViewer window, either modeless or modal. AttachToSystemMenu adds a "Show Trace Log" item
 * to a window's system menu and hooks that window's messages, so choosing the item opens the
 * viewer. CreateLogViewer builds the window only when none exists and wires the view model's
 * message box, search and sort handlers. The window's Closing handler unregisters the message box
 * and search handlers and clears the window field, so the next view builds a fresh window. Errors
 * raised while queuing an entry are shown in a message box and are not rethrown to the caller.
 */
using ClinSchd.Infrastructure.TraceLog.Models;
using ClinSchd.Infrastructure.TraceLog.ViewModels;
using ClinSchd.Infrastructure.TraceLog.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ClinSchd.Infrastructure.TraceLog.Classes
{
    public class vseTraceLogClass
    {

        /// <summary>
        /// Holds the live log for the lifetime of this object. External logs get their own separate
        /// view models, so viewing one never alters this log.
        /// </summary>
        private readonly TraceLogViewModel _traceLogViewModel;
        /// <summary>
        /// Null whenever no viewer window exists. The Closing handler resets it, so later calls
        /// create a new window.
        /// </summary>
        private TraceLogViewer _traceLogView;
        private bool _enabled;
        /// <summary>
        /// Recorded by AttachToSystemMenu and read by WindowCommandHandler to choose between
        /// ViewLogModal and ViewLog.
        /// </summary>
        private bool _showModal;

        #region Windows API methods and values. . .
        private const int WM_SYSCOMMAND = 0x0112;
        private const int MF_SEPARATOR = 0x00000800;
        private const int MF_BYPOSITION = 0x00000400;

        /// <summary>
        /// Command id given to the inserted menu item. WindowCommandHandler compares it with wParam
        /// of WM_SYSCOMMAND.
        /// </summary>
        private const int TRACE_LOG_SYS_MENU_ID = 1000;

        [DllImport("User32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("User32")]
        private static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);
        #endregion

        #region ctor(s) and property implementation. . .

        private bool _useSoftwareRendering = false;

        public vseTraceLogClass()
        {
            var args = new List<string>(Environment.GetCommandLineArgs());

            // List.Contains matches whole arguments exactly and case-sensitively. For example,
            // "/trace" enables logging, but "/Trace" or "/trace:on" do not.
            _enabled = args.Contains("/trace");
            _traceLogViewModel = new TraceLogViewModel();
            // Must come after the view model is created, because the AutoDump setter writes
            // through InternalLog, which is null until then.
            this.AutoDump = args.Contains("/AutoDumpTrace");
        }

        public string DumpFileLocation
        {
            get => InternalLog.DumpFileLocation;
            set => InternalLog.DumpFileLocation = value;
        }

        public void DumpLogToFile(string fileName)
        {
            InternalLog.ExportToXML(fileName);
        }

        public bool AutoDump
        {
            get => InternalLog.AutoDump;
            set => InternalLog.AutoDump = value;
        }

        public void ClearLog()
        {
            // Runs the view model's ClearCommand with a null parameter, the same path a clear from
            // the viewer's UI would take.
            InternalLog.ClearCommand.Execute(null);
        }

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// Does nothing if logging is off at the time of the call. Each call inserts another
        /// separator and item into the menu and adds another message hook.
        /// </summary>
        public void AttachToSystemMenu(IntPtr handle, bool showModal)
        {
            if (_enabled)
            {
                _showModal = showModal;
                IntPtr sysMenu = GetSystemMenu(handle, false);

                InsertMenu(sysMenu, 5, MF_SEPARATOR | MF_BYPOSITION, 0, string.Empty); // <-- Add a menu seperator
                InsertMenu(sysMenu, 6, MF_BYPOSITION, TRACE_LOG_SYS_MENU_ID, "Show Trace Log");

                // HwndSource.FromHwnd returns null for a handle that is not a WPF window source.
                // In that case the menu item is inserted but no hook responds to it.
                HwndSource source = HwndSource.FromHwnd(handle);
                if (source != null) source.AddHook(new HwndSourceHook(WindowCommandHandler));
            }
        }

        /// <summary>
        /// Builds a throwaway exception item with number 0 and returns its rendered report. Nothing
        /// is queued, and the enabled flag is not checked.
        /// </summary>
        public string FormatExceptionMessage(string className, string methodName, Exception exception)
        {
            return new LogItemModel(0, className, methodName, exception).MessageText;
        }

        private TraceLogViewModel InternalLog
        {
            get { return _traceLogViewModel; }
        }

        public string SessionID { get; set; }

        #endregion

        public void LogException(string className, string methodName, Exception exception)
        {
            // When logging is disabled, the entry is dropped without any notice.
            if (_enabled)
            {
                try
                {
                    // A failure while queuing is shown to the user in a message box and swallowed,
                    // so the caller's own flow continues.
                    InternalLog.Enqueue(className, methodName, exception);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        public void LogInfo(string classText, string typeText, string messageText)
        {
            if (_enabled)
            {
                try
                {
                    // Uses the same enabled gate and message-box handling as LogException.
                    InternalLog.Enqueue(classText, typeText, messageText);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        public void LogRPCInfo(string rpcName, object parameters, object response, List<TimeSpan?> executeTimesList = null)
        {
            if (_enabled)
            {
                try
                {
                    // Parameters, response and timings are stored as given. They are formatted
                    // only when the item's text is read.
                    InternalLog.Enqueue(rpcName, parameters, response, executeTimesList);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        public string ReadLog()
        {
            return _traceLogViewModel.ReadLog();
        }

        /// <summary>
        /// Returns false only when building or wiring the window throws. The error is shown in a
        /// message box, and callers then skip showing the window.
        /// </summary>
        private bool CreateLogViewer(TraceLogViewModel viewModel, string title = "Trace Log")
        {
            try
            {
                // An open window is reused as it is. Only its data context and title change below.
                if (_traceLogView == null)
                {
                    //Launch a window to show the log. . .
                    _traceLogView = new TraceLogViewer(this.UseSoftwareRendering);

                    // Without this subscription, _traceLogView would keep pointing at a closed
                    // window. A closed WPF window cannot be shown again.
                    _traceLogView.Closing += _traceLogView_Closing;

                    // These handlers are registered with true here. The Closing handler removes
                    // the message box and search handlers with false.
                    InternalLog.SetMessageBoxRequestHandler(_traceLogView.ShowMessage, true);
                    InternalLog.SetSearchBoxRequestHandler(SearchTextRequestHandler, true);
                    InternalLog.SetSortedHandler(_traceLogView.SortedHandler, true);
                }
                // Set on every view model shown in the window, so Close works after a switch.
                viewModel.CloseCallback = (LogItemModel o) =>
                {
                    _traceLogView.Close();
                };
                // The live log keeps the default title "Trace Log". External logs pass their own
                // title.
                _traceLogView.Title = title;
                _traceLogView.DataContext = viewModel;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }

        public bool UseSoftwareRendering
        {
            get => _useSoftwareRendering;
            set => _useSoftwareRendering = value;
        }

        /// <summary>
        /// Shows a log built from the given XML in its own view model. If the viewer is already
        /// open, it switches the window to that view model.
        /// </summary>
        public void ViewExternalLog(string sourceXML, string title)
        {
            if (_enabled)
            {
                TraceLogViewModel viewModel = new TraceLogViewModel(sourceXML);
                if (CreateLogViewer(viewModel, title))
                {
                    _traceLogView.Topmost = true;
                    _traceLogView.Show();
                    _traceLogView.Activate();

                    // Setting Topmost to true and then to false brings the window to the front
                    // without leaving it pinned above other windows.
                    _traceLogView.Topmost = true;
                    _traceLogView.Topmost = false;
                    _traceLogView.Focus();
                }
            }
        }

        public void ViewLog()
        {
            if (_enabled)
            {
                if (CreateLogViewer(InternalLog))
                {
                    // The window is made topmost, shown and activated in that order so it appears
                    // in front even when another window has focus.
                    _traceLogView.Topmost = true;
                    _traceLogView.Show();
                    _traceLogView.Activate();

                    _traceLogView.Topmost = true;
                    _traceLogView.Topmost = false;
                    _traceLogView.Focus();
                }
            }
        }

        public bool ViewExternalLogModal(string sourceXML, string title)
        {
            // Starts as true, so a disabled log, or a viewer that could not be created, reports
            // true.
            bool? result = true;

            if (_enabled)
            {
                TraceLogViewModel viewModel = new TraceLogViewModel(sourceXML);
                // A modeless viewer that is open is closed first, as ShowDialog throws on a
                // visible window; CreateLogViewer then makes a new one.
                _traceLogView?.Close();
                if (CreateLogViewer(viewModel, title))
                    result = _traceLogView.ShowDialog();
            }

            // ShowDialog can return null, and that case is reported as false.
            return result ?? false;
        }

        public bool ViewLogModal()
        {
            bool? result = true;

            if (_enabled)
            {
                // Close raises Closing, whose handler sets _traceLogView to null, so
                // CreateLogViewer builds a new window that can be shown as a dialog.
                _traceLogView?.Close();
                if (CreateLogViewer(InternalLog))
                    result = _traceLogView.ShowDialog();
            }

            return result ?? false;
        }

        public void SetMaxLogCount(int maxCount)
        {
            // Writes the limit to the live log's view model only. External view models are not
            // affected.
            _traceLogViewModel.LogMax = maxCount;
        }

        //Event Handlers. . .
        private void _traceLogView_Closing(object sender, CancelEventArgs e)
        {
            // Undoes the message box and search registrations made in CreateLogViewer. The window
            // field is then cleared so the next view starts with a new window.
            InternalLog.SetSearchBoxRequestHandler(SearchTextRequestHandler, false);
            InternalLog.SetMessageBoxRequestHandler(_traceLogView.ShowMessage, false);
            _traceLogView = null; //Disassociate the windows object from the view model. . .
        }

        /// <summary>
        /// Opens a modal search dialog owned by the viewer and prefilled with the current text.
        /// searchText is replaced only when the callback reports a non-null value. For example, a
        /// callback with "abc" returns true and sets searchText to "abc". A callback with null, or
        /// closing the dialog some other way, returns false and leaves searchText unchanged.
        /// </summary>
        public bool SearchTextRequestHandler(object sender, ref string searchText)
        {
            bool result = false;

            string unModified = searchText;

            // Create the view and its view model.
            SearchView searchView = new SearchView();
            SearchViewModel viewModel = new SearchViewModel();

            searchView.Owner = _traceLogView;
            viewModel.Title = "Search Type";
            viewModel.PromptText = "Look for . . .";
            viewModel.SearchText = unModified;
            // Runs inside the modal loop. It records the outcome in captured locals that are read
            // once ShowDialog returns.
            viewModel.CloseCallback = (string retVal) =>
            {
                result = retVal != null;
                unModified = retVal;
                searchView.Close();
            };
            // Allow all controls in the view to bind to the view-model by setting the
            // DataContext, which propagates down the element tree.
            searchView.DataContext = viewModel;

            searchView.ShowDialog();

            if (result)
                searchText = unModified;

            return result;
        }

        public int? LogItemOpen(string classText, string typeText, string messageText)
        {
            // Returns the view model's number for the new item, which callers pass back to
            // LogItemUpdate and LogItemClose. Unlike the Log methods, these three do not check the
            // enabled flag here.
            return InternalLog.LogItemOpen(classText, typeText, messageText);
        }

        public void LogItemUpdate(int? itemNo, string logText)
        {
            InternalLog.LogItemUpdate(itemNo, logText);

        }

        public void LogItemClose(int? itemNo, string logText)
        {
            InternalLog.LogItemClose(itemNo, logText);
        }

        #region Window functions. . .
        /// <summary>
        /// Only a WM_SYSCOMMAND whose wParam equals the menu item id is claimed. Setting handled to
        /// true stops further processing of that message. All other messages pass through with
        /// handled untouched.
        /// </summary>
        private IntPtr WindowCommandHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                if (wParam.ToInt32() == TRACE_LOG_SYS_MENU_ID)
                {
                    if (_showModal)
                        ViewLogModal();
                    else
                        ViewLog();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
        #endregion
    }
}
