/*
 * Code-behind for the log window: it can force software rendering, shows message boxes owned by
 * this window, and keeps the selected list entry in view after a selection change or a sort.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ClinSchd.Infrastructure.TraceLog.Views
{
    /// <summary>
    /// The log window; its DataContext is a TraceLogViewModel, the live log or a saved one.
    /// </summary>
    public partial class TraceLogViewer : Window
    {
        public TraceLogViewer(bool useSoftwareRendering)
        {
            InitializeComponent();
            // RenderMode belongs to the HwndSource, which exists only from SourceInitialized on,
            // so the setting is deferred to that event.
            if (useSoftwareRendering)
                SourceInitialized += (sender, e) =>
                    ((HwndSource)PresentationSource.FromVisual(this)).CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }

        public MessageBoxResult ShowMessage(object sender, string message, string caption, MessageBoxImage image, MessageBoxButton button)
        {
            // MessageBox.Show takes the button before the image, the reverse of this method's
            // parameters; passing this makes the log window the owner.
            return MessageBox.Show(this, message, caption, button, image);
        }

        /// <summary>
        /// A sort reorders the list and can move the selected entry out of sight, so it is scrolled
        /// back into view.
        /// </summary>
        public void SortedHandler(object sender, string sortedOn, ListSortDirection direction)
        {
            ScrollSelectedIntoView();
        }

        private void LogListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ScrollSelectedIntoView();
        }

        private void ScrollSelectedIntoView()
        {
            if (LogListView.SelectedItem != null)
                LogListView.ScrollIntoView(LogListView.SelectedItem);
        }
    }
}
