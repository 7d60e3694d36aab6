/*
 * Shows the given items in a grid and titles the window after a folder or a rule. The title format
 * comes from a resource chosen by isRuleScope, with a German format used as the fallback; the name
 * fills {0}. Closing always reports DialogResult true.
 */
using System.Collections;
using System.Windows;
using cydetra.Controls.CydetraWindowNS;

namespace cydetra.guardian.Dialogs;

public partial class PreviewDialog : CydetraDlgWindow
{
    public PreviewDialog(IEnumerable items, string name, bool isRuleScope = false)
    {
        InitializeComponent();
        PreviewGrid.ItemsSource = items;

        var titleResourceKey = isRuleScope ? "PreviewDialog_TitleForRule" : "PreviewDialog_TitleForFolder";
        var fallbackFormat = isRuleScope ? "Vorschau für Regel {0}" : "Vorschau für {0}";
        // For example, with isRuleScope true, no resource found and name "Backup", this yields
        // "Vorschau für Regel Backup".
        var title = string.Format(TryFindResource(titleResourceKey) as string ?? fallbackFormat, name);

        Title = title;
        HeaderText = title;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
