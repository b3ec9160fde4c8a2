/*
 * Backs a search prompt whose two commands report their result only through CloseCallback, so the
 * owner must set that callback to get one.
 */
using ClinSchd.Infrastructure.Utilities;
using System;
using System.Windows.Input;

namespace ClinSchd.Infrastructure.TraceLog.ViewModels
{
    /// <summary>
    /// The search prompt: OK hands the entered text to CloseCallback, Cancel hands it null.
    /// </summary>
    internal class SearchViewModel : BaseViewModel, ISaveCommandProvider, ICloseCommandProvider
    {
        public string Title { get; set; }

        public string PromptText { get; set; }

        public string SearchText { get; set; }

        /// <summary>
        /// When this is null, both commands do nothing and no result is reported.
        /// </summary>
        public Action<string> CloseCallback { get; set; }

        public ICommand SaveCommand
        {
            get
            {
                // The predicate always allows saving, so empty or null SearchText is passed on
                // unchanged.
                return GetCommand("SaveCommand", _ =>
                {
                    if (CloseCallback != null)
                        CloseCallback(SearchText);
                }, _ => true);
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return GetCommand("CloseCommand", _ =>
                {
                    // Null lets the callback tell a cancel apart from an empty search.
                    if (CloseCallback != null)
                        CloseCallback(null);
                }, _ => true);
            }
        }
    }
}
