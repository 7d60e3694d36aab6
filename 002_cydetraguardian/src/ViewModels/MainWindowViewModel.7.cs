using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Controls;
using cydetra.guardian.Dialogs;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
namespace cydetra.guardian.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        private sealed partial class ah
        {
            public async Task ExecuteRulePreviewAsync(CancellationToken cancellationToken)
            {
                // Runs the rule engine for the selected folder as a manual preview limited to this
                // one rule; the true flag is passed alongside the preview trigger source.
                var result = await oa._ruleEngine.ExecuteFolderAsync(
                    oa.SelectedFolder,
                    new TriggerContext
                    {
                        TriggerType = TriggerType.Manual,
                        TriggerSource = TriggerSource.RulePreview,
                        TargetRuleId = ruleId
                    },
                    true,
                    cancellationToken);

                // The items are copied into a list before the dispatcher call so the callback
                // reads a fixed snapshot.
                previewItems = result.Items.ToList();
                // The callback runs on the UI thread, and history is refreshed only after it has
                // finished.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(od);
                await oa.RefreshHistoryAsync();
            }
        }
    }
}
