/*
 * Declares the contract for view models that expose a command saving their content.
 */
using System.Windows.Input;

namespace ClinSchd.Infrastructure.TraceLog.ViewModels
{
    internal interface ISaveCommandProvider
    {
        ICommand SaveCommand { get; }
    }
}
