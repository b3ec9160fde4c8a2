/*
 * Declares the contract for view models that expose a command closing their view.
 */
using System.Windows.Input;

namespace ClinSchd.Infrastructure.TraceLog.ViewModels
{
    internal interface ICloseCommandProvider
    {
        ICommand CloseCommand { get; }
    }
}
