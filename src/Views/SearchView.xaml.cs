using System.Windows;

namespace ClinSchd.Infrastructure.TraceLog.Views
{
    /// <summary>
    /// The search prompt; its DataContext is a SearchViewModel.
    /// </summary>
    public partial class SearchView : Window
    {
        public SearchView()
        {
            InitializeComponent();
        }
    }
}
