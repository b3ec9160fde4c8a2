/*
 * Keeps a capped, filterable, sortable trace log for a WPF view and mirrors finished entries into
 * an XML document used for export, ReadLog and auto-dump. Entries come in through the Enqueue
 * overloads or the LogItemOpen, LogItemUpdate and LogItemClose sequence. Each one goes into
 * _logItemsList, and the XML where written, and restarts a 500 ms timer. When the timer fires,
 * TrimLogSize drops the oldest entries beyond LogMax, rebuilds the filtered display list, raises
 * change notices and auto-dumps. Commands bound by the view navigate, search, filter, sort, print
 * and export over the display list, and prompts go out through static events shared by every
 * instance.
 */
using ClinSchd.Infrastructure.TraceLog.Models;
using ClinSchd.Infrastructure.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace ClinSchd.Infrastructure.TraceLog.ViewModels
{
    internal class TraceLogViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Next sequence number to hand out, not a count of entries; each Enqueue or LogItemOpen
        /// takes the current value and then increments it.
        /// </summary>
        private int _logCount;
        /// <summary>
        /// Filtered snapshot shown by the view; TrimLogSize replaces it with a new list rather than
        /// editing it, so a reference taken earlier goes stale.
        /// </summary>
        public List<LogItemModel> _displayItemsList;
        /// <summary>
        /// Every retained entry, capped at LogMax by TrimLogSize; filters only hide entries and
        /// never remove them from here.
        /// </summary>
        private readonly List<LogItemModel> _logItemsList;
        private LogItemModel _selectedType;
        private readonly List<string> _classFilters;
        private readonly List<string> _typeFilters;
        private bool _suspended;
        /// <summary>
        /// Its Source is reassigned on each DisplayItemsList read while its SortDescriptions
        /// persist, so a chosen sort survives the list being replaced.
        /// </summary>
        private readonly CollectionViewSource _collectionViewSource;
        /// <summary>
        /// Debounce timer: each new entry restarts it, so a burst of entries leads to a single
        /// refresh 500 ms after the last one.
        /// </summary>
        private DispatcherTimer _enqueueTimer;
        /// <summary>
        /// This field, _nodeVIMTraceLog and _attrExportDate form the XML mirror, and InitializeXML
        /// recreates all three together.
        /// </summary>
        private XmlDocument _doc;
        private XmlElement _nodeVIMTraceLog;
        private XmlAttribute _attrExportDate;
        private bool _autoDump;
        private LogItemModel _selectedText;
        private int _logMax = 1000;
        public string LastSearchType = "";
        public string LastSearchText = "";
        private string _sortColumn = "ItemNo";
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;
        private string _lastExportFileName = "";
        private string _autoDumpFileName = string.Empty;
        /// <summary>
        /// Set whenever the XML gains or loses items; nothing in this class sets it back to false,
        /// so after the first change every auto-dump check writes the file.
        /// </summary>
        private bool _docChanged = false;
        /// <summary>
        /// True only for an instance built from saved XML; it disables SuspendCommand so that
        /// logging stays off.
        /// </summary>
        private bool _isExternalLog = false;
        private bool _disposed = false;

        /// <summary>
        /// The view answers these requests; the search handler gets the text by ref so it can
        /// prefill the prompt with the last search and return the new one, and returns false to
        /// cancel.
        /// </summary>
        public delegate MessageBoxResult MessageBoxRequestHandler(object sender, string message, string caption, MessageBoxImage image, MessageBoxButton button);
        public delegate bool SearchTextRequestHandler(object sender, ref string searchText);
        public delegate void SortedHandler(object sender, string sortedOn, ListSortDirection direction);

        /// <summary>
        /// Static events, so a subscriber receives requests from every instance; sender tells them
        /// apart.
        /// </summary>
        public static event MessageBoxRequestHandler MessageBoxRequestEvent;
        public static event SearchTextRequestHandler SearchTypeRequestEvent;
        public static event SearchTextRequestHandler SearchTextRequestEvent;
        public static event SortedHandler SortedEvent;

        /// <summary>
        /// Starts unsuspended, with an empty list and an XML document holding only the declaration
        /// and an empty VIMTraceLog root stamped with the current time.
        /// </summary>
        public TraceLogViewModel()
        {
            _enqueueTimer = new DispatcherTimer();
            _enqueueTimer.Tick += enqueueTimer_Tick;
            _enqueueTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _displayItemsList = new List<LogItemModel>();
            _logItemsList = new List<LogItemModel>();
            InitializeXML();
            _classFilters = new List<string>();
            _typeFilters = new List<string>();
            _collectionViewSource = new CollectionViewSource();
        }

        public TraceLogViewModel(string sourceXML) : this()
        {
            try
            {
                _isExternalLog = true;
                XmlDocument sourceDoc = new XmlDocument();
                // With no resolver, external resources referenced by the string are not fetched
                // during LoadXml.
                sourceDoc.XmlResolver = null;
                sourceDoc.LoadXml(sourceXML);
                XmlElement root = sourceDoc.DocumentElement;
                if (root == null)
                    throw new Exception("The xml string loaded does contain a root node.");
                if (root.Name != "VIMTraceLog")
                    throw new Exception("The xml string loaded does not represent a valid Trace Log xml string.");
                // An empty root is rejected, so a loaded instance always shows at least one item
                // or an error entry.
                XmlNode node = root.FirstChild;
                if (node == null)
                    throw new Exception("No log items to display");
                // Each child of the root becomes an item, and is copied as it is into _doc, so
                // export and ReadLog of this instance give the loaded items.
                for (; node != null; node = node.NextSibling)
                {
                    LogItemModel item = new LogItemModel(node);
                    _logItemsList.Add(item);
                    _nodeVIMTraceLog.AppendChild(_doc.ImportNode(node, true));
                }
                // Applies LogMax, 1000 by default, to the loaded items, keeping the highest ItemNo
                // values, and builds the first display list.
                TrimLogSize();
            }
            catch (Exception ex)
            {
                // A load error is shown as an entry of this log.
                Enqueue(GetType().Name, "Constructor", ex);
            }
            // Suspended only now, so the load error above is still logged.
            _suspended = true;
        }

        /// <summary>
        /// Read only by AutoDumpLog, so turning it on writes nothing until the next refresh or
        /// Dispose.
        /// </summary>
        public bool AutoDump
        {
            get { return _autoDump; }
            set { _autoDump = value; }
        }

        public Action<LogItemModel> CloseCallback { get; set; }

        /// <summary>
        /// Hidden keeps the button's layout space when there are no class filters.
        /// </summary>
        public Visibility ClearClassFiltersVisibility
        {
            get { return _classFilters.Count > 0 ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Collapsed, unlike the Hidden of the other visibility properties, frees the layout space
        /// when no filter of either kind is set.
        /// </summary>
        public Visibility ClearFiltersVisibility
        {
            get { return ClearAllFiltersVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility ClearTypeFiltersVisibility
        {
            get { return _typeFilters.Count > 0 ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility ClearAllFiltersVisibility
        {
            get
            {
                return ClearClassFiltersVisibility == Visibility.Visible || ClearTypeFiltersVisibility == Visibility.Visible
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Counts filter entries rather than distinct values, so filtering by the same class twice
        /// shows 2.
        /// </summary>
        public string ClassFilterCount
        {
            get { return _classFilters.Count == 0 ? "none" : _classFilters.Count.ToString(); }
        }

        /// <summary>
        /// Counts items after filtering, read through the view, so it can be lower than the number
        /// retained.
        /// </summary>
        public int CurrentLogCount
        {
            get { return DisplayItemsList.Count; }
        }

        public string DumpFileLocation
        {
            get { return _autoDumpFileName; }
            set { _autoDumpFileName = value; }
        }

        /// <summary>
        /// Reassigning Source on each read is what lets the view pick up the new list instance
        /// TrimLogSize creates; the view WPF builds over a List is a ListCollectionView, which the
        /// cast relies on.
        /// </summary>
        public ListCollectionView DisplayItemsList
        {
            get
            {
                try
                {
                    _collectionViewSource.Source = _displayItemsList;
                }
                catch (Exception ex)
                {
                    ShowMessageBox("Error in getDisplayItemsList: " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
                }
                return (ListCollectionView)_collectionViewSource.View;
            }
        }

        public int LogCount
        {
            get { return _logCount; }
            set
            {
                _logCount = value;
                NotifyPropertyChanged("LogCount");
            }
        }

        /// <summary>
        /// Setting it trims at once: lowering it from 1000 to 200 with 600 entries removes the 400
        /// entries with the lowest ItemNo.
        /// </summary>
        public int LogMax
        {
            get { return _logMax; }
            set
            {
                _logMax = value;
                NotifyPropertyChanged("LogMax");
                TrimLogSize();
            }
        }

        public LogItemModel SelectedType
        {
            get { return _selectedType; }
            set
            {
                _selectedType = value;
                NotifyPropertyChanged("SelectedType");
            }
        }

        /// <summary>
        /// Text searches start from this item, not from SelectedType, so the view must set it for
        /// SearchTextCommand and SearchNextTextCommand to act.
        /// </summary>
        public LogItemModel SelectedText
        {
            get { return _selectedText; }
            set { _selectedText = value; }
        }

        public string SuspendButtonText
        {
            get { return _suspended ? "Resume" : "Suspend"; }
        }

        public string TypeFilterCount
        {
            get { return _typeFilters.Count == 0 ? "none" : _typeFilters.Count.ToString(); }
        }

        public string TextSearch { get; set; }

        /// <summary>
        /// True on an empty list, which disables First and Previous; with no selection it is false,
        /// so Previous can still jump to the last item.
        /// </summary>
        private bool BOF
        {
            get
            {
                if (_displayItemsList.Count == 0)
                    return true;
                if (SelectedType == null)
                    return false;
                return SelectedType.ItemNo == _displayItemsList[0].ItemNo;
            }
        }

        /// <summary>
        /// True on an empty list, which disables Last and Next; with no selection it is false, so
        /// Next can still jump to the first item.
        /// </summary>
        private bool EOF
        {
            get
            {
                if (_displayItemsList.Count == 0)
                    return true;
                if (SelectedType == null)
                    return false;
                return SelectedType.ItemNo == _displayItemsList[_displayItemsList.Count - 1].ItemNo;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return GetCommand("CloseCommand", _ =>
                {
                    if (CloseCallback != null)
                        CloseCallback(null);
                }, _ => true);
            }
        }

        /// <summary>
        /// LogCount is not reset, so numbering carries on after a clear; the XML is rebuilt with a
        /// fresh ExportDate.
        /// </summary>
        public ICommand ClearCommand
        {
            get
            {
                return GetCommand("ClearCommand", _ =>
                {
                    _displayItemsList.Clear();
                    _logItemsList.Clear();
                    InitializeXML();
                    TrimLogSize();
                }, _ => true);
            }
        }

        /// <summary>
        /// Every filter change reruns TrimLogSize, because that is where the display list is
        /// rebuilt.
        /// </summary>
        public ICommand ClearAllFiltersCommand
        {
            get
            {
                return GetCommand("ClearAllFiltersCommand", _ =>
                {
                    _classFilters.Clear();
                    _typeFilters.Clear();
                    TrimLogSize();
                }, _ => _classFilters.Count > 0 || _typeFilters.Count > 0);
            }
        }

        public ICommand ClearClassFiltersCommand
        {
            get
            {
                return GetCommand("ClearClassFiltersCommand", _ =>
                {
                    _classFilters.Clear();
                    TrimLogSize();
                }, _ => _classFilters.Count > 0);
            }
        }

        public ICommand ClearTypeFiltersCommand
        {
            get
            {
                return GetCommand("ClearTypeFiltersCommand", _ =>
                {
                    _typeFilters.Clear();
                    TrimLogSize();
                }, _ => _typeFilters.Count > 0);
            }
        }

        public ICommand ExportCommand
        {
            get
            {
                return GetCommand("ExportCommand", _ => ExportToXML(),
                    _ => _logItemsList.Count > 0);
            }
        }

        /// <summary>
        /// Adds the selected item's class to the hide list; every item with that exact ClassText,
        /// the selected one included, drops out of the display.
        /// </summary>
        public ICommand FilterByClassCommand
        {
            get
            {
                return GetCommand("FilterByClassCommand", _ =>
                {
                    if (SelectedType != null)
                    {
                        _classFilters.Add(SelectedType.ClassText);
                        TrimLogSize();
                    }
                }, _ => true);
            }
        }

        /// <summary>
        /// Adds the selected item's type to the hide list, which hides every item with that exact
        /// TypeText.
        /// </summary>
        public ICommand FilterByTypeCommand
        {
            get
            {
                return GetCommand("FilterByTypeCommand", _ =>
                {
                    if (SelectedType != null)
                    {
                        _typeFilters.Add(SelectedType.TypeText);
                        TrimLogSize();
                    }
                }, _ => true);
            }
        }

        public ICommand FirstCommand
        {
            get
            {
                return GetCommand("FirstCommand", _ => NavigateToItem(0),
                    _ => !BOF);
            }
        }

        public ICommand LastCommand
        {
            get
            {
                return GetCommand("LastCommand", _ => NavigateToItem(_displayItemsList.Count - 1),
                    _ => !EOF);
            }
        }

        /// <summary>
        /// With no selection, or a selection hidden by filters, the index stays or becomes -1 and
        /// this moves to index 0.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return GetCommand("NextCommand", _ =>
                {
                    int index = -1;
                    if (_displayItemsList.Count > 0 && SelectedType != null)
                        index = _displayItemsList.IndexOf(SelectedType);
                    if (index <= _displayItemsList.Count - 1)
                        NavigateToItem(index + 1);
                }, _ => !EOF);
            }
        }

        /// <summary>
        /// With no selection the index starts at Count, so on 5 items this goes to index 4, the
        /// last; a selection hidden by filters gives -1 and nothing happens.
        /// </summary>
        public ICommand PreviousCommand
        {
            get
            {
                return GetCommand("PreviousCommand", _ =>
                {
                    int index = _displayItemsList.Count;
                    if (_displayItemsList.Count > 0 && SelectedType != null)
                        index = _displayItemsList.IndexOf(SelectedType);
                    if (index >= 0)
                        NavigateToItem(index - 1);
                }, _ => !BOF);
            }
        }

        public ICommand PrintLogCommand
        {
            get
            {
                return GetCommand("PrintLogCommand", _ => PrintLog(),
                    _ => SelectedType != null);
            }
        }

        /// <summary>
        /// Removes the entry only from _logItemsList; its XML element stays, so export, ReadLog and
        /// auto-dump still contain it.
        /// </summary>
        public ICommand RemoveEntryCommand
        {
            get
            {
                return GetCommand("RemoveEntryCommand", _ =>
                {
                    if (SelectedType != null)
                        _logItemsList.Remove(SelectedType);
                    SelectedType = null;
                    TrimLogSize();
                }, _ => SelectedType != null);
            }
        }

        /// <summary>
        /// Only a hit is remembered in LastSearchType, so a failed search leaves the previous term
        /// for SearchNextTypeCommand.
        /// </summary>
        public ICommand SearchTypesCommand
        {
            get
            {
                return GetCommand("SearchTypesCommand", _ =>
                {
                    if (SearchTypeRequestEvent != null)
                    {
                        string searchType = LastSearchType;
                        // The search starts after the selected item; with no selection nothing
                        // happens.
                        if (SelectedType != null)
                        {
                            // A selection at index 3 of 10 searches 4 to 9 first; a selection
                            // missing from the display list gives -1 here and so a start at 0.
                            int startIndex = _displayItemsList.LastIndexOf(SelectedType) + 1;
                            if (SearchTypeRequestEvent(this, ref searchType))
                            {
                                int foundIndex = PerformTypeSearch(searchType, startIndex, _displayItemsList.Count - 1, true);
                                if (foundIndex != -1)
                                {
                                    NavigateToItem(foundIndex);
                                    LastSearchType = searchType;
                                }
                            }
                        }
                    }
                }, _ => true);
            }
        }

        /// <summary>
        /// Repeats LastSearchType without prompting, but still does nothing unless a search handler
        /// is subscribed or nothing is selected.
        /// </summary>
        public ICommand SearchNextTypeCommand
        {
            get
            {
                return GetCommand("SearchNextTypeCommand", _ =>
                {
                    if (SearchTypeRequestEvent != null)
                    {
                        string searchType = LastSearchType;
                        if (SelectedType != null)
                        {
                            int startIndex = _displayItemsList.LastIndexOf(SelectedType) + 1;
                            int foundIndex = PerformTypeSearch(searchType, startIndex, _displayItemsList.Count - 1, true);
                            if (foundIndex != -1)
                            {
                                NavigateToItem(foundIndex);
                                LastSearchType = searchType;
                            }
                        }
                    }
                }, _ => true);
            }
        }

        public ICommand SearchTextCommand
        {
            get
            {
                return GetCommand("SearchTextCommand", _ =>
                {
                    if (SearchTextRequestEvent != null)
                    {
                        string searchText = LastSearchText;
                        // With no SelectedText the prompt is never shown and nothing happens.
                        if (SelectedText != null)
                        {
                            int startIndex = _displayItemsList.LastIndexOf(SelectedText) + 1;
                            if (SearchTextRequestEvent(this, ref searchText))
                            {
                                // PerformTextSearch matches against MessageText, case-sensitively.
                                int foundIndex = PerformTextSearch(searchText, startIndex, _displayItemsList.Count - 1, true);
                                if (foundIndex != -1)
                                {
                                    NavigateToItem(foundIndex);
                                    LastSearchText = searchText;
                                }
                            }
                        }
                    }
                }, _ => true);
            }
        }

        /// <summary>
        /// Repeats LastSearchText from after SelectedText without prompting, and needs a subscribed
        /// search handler just like the prompting version.
        /// </summary>
        public ICommand SearchNextTextCommand
        {
            get
            {
                return GetCommand("SearchNextTextCommand", _ =>
                {
                    if (SearchTextRequestEvent != null)
                    {
                        string searchText = LastSearchText;
                        if (SelectedText != null)
                        {
                            int startIndex = _displayItemsList.LastIndexOf(SelectedText) + 1;
                            int foundIndex = PerformTextSearch(searchText, startIndex, _displayItemsList.Count - 1, true);
                            if (foundIndex != -1)
                            {
                                NavigateToItem(foundIndex);
                                LastSearchText = searchText;
                            }
                        }
                    }
                }, _ => true);
            }
        }

        /// <summary>
        /// Clicking the same sort twice reverses it; the start state is ItemNo ascending, so the
        /// first SortByItemNo gives descending.
        /// </summary>
        public ICommand SortByClassCommand
        {
            get
            {
                return GetCommand("SortByClassCommand", _ => Sort("ClassText"),
                    _ => true);
            }
        }

        public ICommand SortByItemNoCommand
        {
            get
            {
                return GetCommand("SortByItemNoCommand", _ => Sort("ItemNo"),
                    _ => true);
            }
        }

        public ICommand SortByTypeCommand
        {
            get
            {
                return GetCommand("SortByTypeCommand", _ => Sort("TypeText"),
                    _ => true);
            }
        }

        /// <summary>
        /// Disabled for a loaded log, whose constructor leaves the instance suspended.
        /// </summary>
        public ICommand SuspendCommand
        {
            get
            {
                return GetCommand("SuspendCommand", _ =>
                {
                    _suspended = !_suspended;
                    NotifyPropertyChanged("SuspendButtonText");
                }, _ => !_isExternalLog);
            }
        }

        /// <summary>
        /// Suspended instances drop entries silently. The item takes the current LogCount and goes
        /// into XML at once, while the display refresh waits for the timer. The step value shows in
        /// the error text whether building and recording (1) or the timer restart (2) failed.
        /// </summary>
        public void Enqueue(string classText, string typeText, string messageText)
        {
            if (_suspended)
                return;

            string step = "";
            try
            {
                step = "1";
                LogItemModel item = new LogItemModel(LogCount++, classText, typeText, messageText);
                _logItemsList.Add(item);
                AddLogItemToXML(item);
                step = "2";
                _enqueueTimer.Stop();
                _enqueueTimer.Start();
            }
            catch (Exception ex)
            {
                ShowMessageBox("Error in Enqueue( " + step + " ): " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Same flow for a remote call; turning parameters, response and timings into text is left
        /// to LogItemModel.
        /// </summary>
        public void Enqueue(string rpcName, object parameters, object response, List<TimeSpan?> executeTimesList = null)
        {
            if (_suspended)
                return;

            try
            {
                LogItemModel item = new LogItemModel(LogCount++, rpcName, parameters, response, executeTimesList);
                _logItemsList.Add(item);
                AddLogItemToXML(item);
                _enqueueTimer.Stop();
                _enqueueTimer.Start();
            }
            catch (Exception ex)
            {
                ShowMessageBox("Error in Enqueue: " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Same flow for an exception; the loading constructor also uses it to record load errors
        /// before it suspends.
        /// </summary>
        public void Enqueue(string className, string methodName, Exception exception)
        {
            if (_suspended)
                return;

            try
            {
                LogItemModel item = new LogItemModel(LogCount++, className, methodName, exception);
                _logItemsList.Add(item);
                AddLogItemToXML(item);
                _enqueueTimer.Stop();
                _enqueueTimer.Start();
            }
            catch (Exception ex)
            {
                ShowMessageBox("Error in Enqueue: " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Saves the mirror as it stands without refreshing ExportDate; only the dialog export
        /// updates that stamp.
        /// </summary>
        public void ExportToXML(string fileName)
        {
            _doc.Save(fileName);
        }

        /// <summary>
        /// The XML holds only entries written by Enqueue or LogItemClose, so composite entries
        /// still open are absent.
        /// </summary>
        public string ReadLog()
        {
            return _doc.OuterXml;
        }

        /// <summary>
        /// The event is static, so a handler added here also receives message boxes from every
        /// other instance.
        /// </summary>
        public void SetMessageBoxRequestHandler(MessageBoxRequestHandler handler, bool subscribe)
        {
            if (subscribe)
                MessageBoxRequestEvent += handler;
            else
                MessageBoxRequestEvent -= handler;
        }

        /// <summary>
        /// One handler serves both the type and text prompts; passing false removes it from both.
        /// </summary>
        public void SetSearchBoxRequestHandler(SearchTextRequestHandler handler, bool subscribe)
        {
            if (subscribe)
            {
                SearchTypeRequestEvent += handler;
                SearchTextRequestEvent += handler;
            }
            else
            {
                SearchTypeRequestEvent -= handler;
                SearchTextRequestEvent -= handler;
            }
        }

        public void SetSortedHandler(SortedHandler handler, bool subscribe)
        {
            if (subscribe)
                SortedEvent += handler;
            else
                SortedEvent -= handler;
        }

        /// <summary>
        /// Starts a composite entry that is listed at once but not written to XML until
        /// LogItemClose. Returns its ItemNo for the later Update and Close calls, or null when
        /// suspended or on error, and both of those calls ignore null.
        /// </summary>
        public int? LogItemOpen(string classText, string typeText, string messageText)
        {
            if (!_suspended)
            {
                string step = "";
                try
                {
                    step = "1";
                    LogItemModel item = new LogItemModel(LogCount++, classText, typeText, new List<string> { messageText });
                    _logItemsList.Add(item);
                    step = "2";
                    _enqueueTimer.Stop();
                    _enqueueTimer.Start();
                    return item.ItemNo;
                }
                catch (Exception ex)
                {
                    ShowMessageBox("Error in Enqueue( " + step + " ): " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
                }
            }
            return null;
        }

        /// <summary>
        /// Appends text to the entry found by ItemNo and ignores an unknown number; the XML is not
        /// touched and the view refreshes only on a later timer tick.
        /// </summary>
        public void LogItemUpdate(int? itemNo, string logText)
        {
            if (!itemNo.HasValue)
                return;
            if (_suspended)
                return;

            try
            {
                LogItemModel item = _logItemsList.FirstOrDefault(i => i.ItemNo == itemNo.Value);
                item?.AddToComposite(logText);
            }
            catch (Exception ex)
            {
                // The error entry goes straight into the list, skipping XML and the timer, and is
                // numbered by the list count rather than LogCount.
                _logItemsList.Add(new LogItemModel(_logItemsList.Count, GetType().Name, "LogItemUpdate", new Exception("Error logging text: " + logText, ex)));
            }
        }

        /// <summary>
        /// Appends the final text and writes the entry to XML; each call adds another Item element
        /// for that number.
        /// </summary>
        public void LogItemClose(int? itemNo, string logText)
        {
            if (!itemNo.HasValue)
                return;
            if (_suspended)
                return;

            try
            {
                LogItemModel item = _logItemsList.FirstOrDefault(i => i.ItemNo == itemNo.Value);
                if (item != null)
                {
                    item.AddToComposite(logText);
                    AddLogItemToXML(item);
                }
                _enqueueTimer.Stop();
                _enqueueTimer.Start();
            }
            catch (Exception ex)
            {
                _logItemsList.Add(new LogItemModel(_logItemsList.Count, GetType().Name, "LogItemUpdate", ex));
            }
        }

        /// <summary>
        /// Writes only when enabled and something has changed; with no path set it uses
        /// TraceLogDump.xml in the roaming application data folder and keeps that path.
        /// </summary>
        private void AutoDumpLog()
        {
            if (_autoDump && _docChanged)
            {
                if (string.IsNullOrEmpty(_autoDumpFileName))
                    _autoDumpFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TraceLogDump.xml");
                ExportToXML(_autoDumpFileName);
            }
        }

        /// <summary>
        /// Creates a new document, so nothing holding the old one sees later changes.
        /// </summary>
        private void InitializeXML()
        {
            _doc = new XmlDocument();
            XmlDeclaration declaration = _doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            // On a new document DocumentElement is null, so InsertBefore appends the declaration,
            // which here makes it the first node.
            XmlElement root = _doc.DocumentElement;
            _doc.InsertBefore(declaration, root);
            _nodeVIMTraceLog = _doc.CreateElement(string.Empty, "VIMTraceLog", string.Empty);
            _attrExportDate = _doc.CreateAttribute(string.Empty, "ExportDate", string.Empty);
            _attrExportDate.Value = DateTime.Now.ToString("dd-MMM-yyyy HH:mm");
            _nodeVIMTraceLog.Attributes.Append(_attrExportDate);
            _doc.AppendChild(_nodeVIMTraceLog);
        }

        /// <summary>
        /// Writes one Item with TraceSeq set to ItemNo and four SubItem children indexed 0 to 3,
        /// each in CDATA: class, type, timestamp to the millisecond, and XmlLogMessage.
        /// </summary>
        private void AddLogItemToXML(LogItemModel item)
        {
            XmlElement itemElement = _doc.CreateElement(string.Empty, "Item", string.Empty);
            XmlAttribute seqAttribute = _doc.CreateAttribute(string.Empty, "TraceSeq", string.Empty);
            seqAttribute.Value = item.ItemNo.ToString();
            itemElement.Attributes.Append(seqAttribute);
            _nodeVIMTraceLog.AppendChild(itemElement);

            XmlElement subItem = _doc.CreateElement(string.Empty, "SubItem", string.Empty);
            XmlAttribute indexAttribute = _doc.CreateAttribute(string.Empty, "Index", string.Empty);
            indexAttribute.Value = "0";
            subItem.Attributes.Append(indexAttribute);
            XmlCDataSection cdata = _doc.CreateCDataSection(item.ClassText);
            subItem.AppendChild(cdata);
            itemElement.AppendChild(subItem);

            subItem = _doc.CreateElement(string.Empty, "SubItem", string.Empty);
            indexAttribute = _doc.CreateAttribute(string.Empty, "Index", string.Empty);
            indexAttribute.Value = "1";
            subItem.Attributes.Append(indexAttribute);
            cdata = _doc.CreateCDataSection(item.TypeText);
            subItem.AppendChild(cdata);
            itemElement.AppendChild(subItem);

            subItem = _doc.CreateElement(string.Empty, "SubItem", string.Empty);
            indexAttribute = _doc.CreateAttribute(string.Empty, "Index", string.Empty);
            indexAttribute.Value = "2";
            subItem.Attributes.Append(indexAttribute);
            cdata = _doc.CreateCDataSection(item.TimeStamp.ToString("dd-MMM-yyyy HH:mm:ss.fff"));
            subItem.AppendChild(cdata);
            itemElement.AppendChild(subItem);

            subItem = _doc.CreateElement(string.Empty, "SubItem", string.Empty);
            indexAttribute = _doc.CreateAttribute(string.Empty, "Index", string.Empty);
            indexAttribute.Value = "3";
            subItem.Attributes.Append(indexAttribute);
            cdata = _doc.CreateCDataSection(item.XmlLogMessage);
            subItem.AppendChild(cdata);
            itemElement.AppendChild(subItem);

            _docChanged = true;
        }

        /// <summary>
        /// Stopping here means the timer runs again only when the next entry restarts it.
        /// </summary>
        private void enqueueTimer_Tick(object sender, EventArgs e)
        {
            _enqueueTimer.Stop();
            TrimLogSize();
        }

        /// <summary>
        /// Stamps the export time, then offers the last chosen file name; a cancelled or closed
        /// dialog returns false or null and nothing is saved.
        /// </summary>
        private void ExportToXML()
        {
            _attrExportDate.Value = DateTime.Now.ToString("dd-MMM-yyyy HH:mm");
            SaveFileDialog dialog = new SaveFileDialog
            {
                FileName = _lastExportFileName,
                DefaultExt = ".xml",
                Filter = "XML Documents (.xml)|*.xml"
            };
            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                _lastExportFileName = dialog.FileName;
                ExportToXML(_lastExportFileName);
            }
        }

        /// <summary>
        /// Prints the selected entry's LogMessage; it relies on PrintLogCommand being enabled only
        /// when something is selected.
        /// </summary>
        private void PrintLog()
        {
            PrintDialog dialog = new PrintDialog();
            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // One column the width of the page, in the viewer's fixed-width font.
                FlowDocument document = new FlowDocument(new Paragraph(new Run(SelectedType.LogMessage)))
                {
                    FontFamily = new FontFamily("Courier New"),
                    PageHeight = dialog.PrintableAreaHeight,
                    PageWidth = dialog.PrintableAreaWidth,
                    ColumnWidth = dialog.PrintableAreaWidth
                };
                // The print job is named after the entry number, for example Trace Log Entry 42.
                dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Trace Log Entry " + SelectedType.ItemNo);
            }
        }

        /// <summary>
        /// The index must lie within the display list; an equal ItemNo returns early so no needless
        /// change notice is raised.
        /// </summary>
        public void NavigateToItem(int index)
        {
            if (_displayItemsList.Count == 0)
                return;
            if (SelectedType != null && SelectedType.ItemNo == _displayItemsList[index].ItemNo)
                return;
            SelectedType = _displayItemsList[index];
        }

        /// <summary>
        /// Case-insensitive substring match on TypeText over startIndex to endIndex inclusive. On a
        /// miss the first pass asks whether to wrap, then searches 0 to startIndex - 1 without
        /// asking again. With selection at 3 of 10, that is 4 to 9, then 0 to 3, which includes the
        /// selected item. A declined wrap returns -1 silently, and an empty term matches the first
        /// item.
        /// </summary>
        public int PerformTypeSearch(string type, int startIndex, int endIndex, bool allowRecurse = true)
        {
            int foundIndex = -1;
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (_displayItemsList[i].TypeText.ToUpper().Contains(type.ToUpper()))
                {
                    foundIndex = i;
                    break;
                }
            }

            if (foundIndex == -1 && allowRecurse)
            {
                if (ShowMessageBox(string.Format("Search Types did not find the value \"{0}\" between the currently selected item and the end of the trace.\nDo you want to continue the search from the top of the Trace ?", type),
                        "Search Types Results", MessageBoxImage.Question, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    foundIndex = PerformTypeSearch(type, 0, startIndex - 1, false);
            }
            else if (foundIndex == -1)
            {
                ShowMessageBox(string.Format("Search Types did not find the value \"{0}\".", type), "Search Types Results", MessageBoxImage.Asterisk, MessageBoxButton.OK);
            }
            return foundIndex;
        }

        /// <summary>
        /// Follows the same range, wrap and message rules as PerformTypeSearch, but matches
        /// MessageText without case folding.
        /// </summary>
        public int PerformTextSearch(string text, int startIndex, int endIndex, bool allowRecurse = true)
        {
            int foundIndex = -1;
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (_displayItemsList[i].MessageText.Contains(text))
                {
                    foundIndex = i;
                    break;
                }
            }

            if (foundIndex == -1 && allowRecurse)
            {
                if (ShowMessageBox(string.Format("Search text did not find the value \"{0}\" between the currently selected item and the end of the trace.\nDo you want to continue the search from the top of the Trace ?", text),
                        "Search Text Results", MessageBoxImage.Question, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    foundIndex = PerformTextSearch(text, 0, startIndex - 1, false);
            }
            else if (foundIndex == -1)
            {
                ShowMessageBox(string.Format("Search text did not find the value \"{0}\".", text), "Search Text Results", MessageBoxImage.Asterisk, MessageBoxButton.OK);
            }
            return foundIndex;
        }

        /// <summary>
        /// With no subscriber every prompt answers Cancel, which the wrap question treats as No,
        /// and error messages go unseen.
        /// </summary>
        private MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxImage image, MessageBoxButton button)
        {
            if (MessageBoxRequestEvent != null)
                return MessageBoxRequestEvent(this, message, caption, image, button);
            return MessageBoxResult.Cancel;
        }

        /// <summary>
        /// The same column flips direction and a new column starts ascending: from ItemNo
        /// ascending, Sort("TypeText") gives TypeText ascending and a second call gives descending.
        /// The name is used as a property path, so it must match a LogItemModel property.
        /// </summary>
        private void Sort(string parameter)
        {
            if (_sortColumn == parameter)
            {
                _sortDirection = _sortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
            else
            {
                _sortColumn = parameter;
                _sortDirection = ListSortDirection.Ascending;
            }
            _collectionViewSource.SortDescriptions.Clear();
            _collectionViewSource.SortDescriptions.Add(new SortDescription(_sortColumn, _sortDirection));
            if (SortedEvent != null)
                SortedEvent(this, _sortColumn, _sortDirection);
        }

        /// <summary>
        /// Central refresh run after every change: caps the list, caps the XML, rebuilds the
        /// filtered display list, notifies the view and auto-dumps. Any exception is reported
        /// through ShowMessageBox and the remaining steps are skipped.
        /// </summary>
        private void TrimLogSize()
        {
            try
            {
                // Removes entries by lowest ItemNo rather than by position, so list order does not
                // matter; with LogMax 1000 and 1003 entries, the three lowest numbers go.
                while (_logItemsList.Count > LogMax)
                {
                    int itemNo = _logItemsList.Min(i => i.ItemNo);
                    LogItemModel oldest = _logItemsList.FirstOrDefault(i => i.ItemNo == itemNo);
                    if (oldest != null)
                        _logItemsList.Remove(oldest);
                }

                // The XML is capped separately by document order; the two counts can differ,
                // because open composite entries are not yet in XML and removed entries still are.
                _docChanged = _docChanged || _nodeVIMTraceLog.ChildNodes.Count > LogMax;
                while (_nodeVIMTraceLog.ChildNodes.Count > LogMax)
                    _nodeVIMTraceLog.RemoveChild(_nodeVIMTraceLog.FirstChild);

                // Filters hide items whose ClassText or TypeText equals any listed value; the
                // comparison is ordinal, so case must match.
                List<LogItemModel> filtered = _logItemsList.ToList();
                if (_classFilters.Count > 0)
                    filtered = filtered.Where(i => !_classFilters.Contains(i.ClassText)).ToList();
                if (_typeFilters.Count > 0)
                    filtered = filtered.Where(i => !_typeFilters.Contains(i.TypeText)).ToList();
                _displayItemsList = filtered;

                NotifyPropertyChanged("DisplayItemsList");
                NotifyPropertyChanged("CurrentLogCount");
                NotifyPropertyChanged("LogCount");
                NotifyPropertyChanged("ClassFilterCount");
                NotifyPropertyChanged("TypeFilterCount");
                NotifyPropertyChanged("ClearClassFiltersVisibility");
                NotifyPropertyChanged("ClearFiltersVisibility");
                NotifyPropertyChanged("ClearTypeFiltersVisibility");
                NotifyPropertyChanged("ClearAllFiltersVisibility");
                // Auto-dump runs last, so the file reflects the trimmed XML.
                AutoDumpLog();
            }
            catch (Exception ex)
            {
                ShowMessageBox("Error in TrimLogSize: " + ex.Message, "ERROR", MessageBoxImage.Hand, MessageBoxButton.OK);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The managed path does a final auto-dump before detaching and dropping the timer; the
        /// finalizer path only marks the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                AutoDumpLog();
                _enqueueTimer.Stop();
                _enqueueTimer.Tick -= enqueueTimer_Tick;
                _enqueueTimer = null;
            }
            _disposed = true;
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~TraceLogViewModel()
        {
            Dispose(false);
        }
    }
}
