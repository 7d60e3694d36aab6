/*
 * Code-behind for a modal settings window. The view model is built from the passed AppSettings,
 * and values are written back to that object only when Save is clicked. A section list switches
 * among general, cleanup and history panels. Help buttons build FlowDocuments from resource
 * strings and show them in a help overlay. History delete, history export and diagnostics export
 * run asynchronously behind an operation overlay that shows progress, then the result or the
 * error.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Documents;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class SettingsDialog : cydetra.Controls.CydetraWindowNS.CydetraDlgWindow
{
    /// <summary>
    /// The caller's object; this class changes it only in Save_Click, so Cancel leaves it as it
    /// was.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsDialogViewModel _viewModel;
    private readonly IExecutionJournalService _journalService;
    private readonly IDiagnosticExportService _diagnosticExportService;
    private readonly AppPathProvider _paths;

    public SettingsDialog(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _viewModel = new SettingsDialogViewModel(settings);
        _journalService = App.GetRequiredService<IExecutionJournalService>();
        _diagnosticExportService = App.GetRequiredService<IDiagnosticExportService>();
        _paths = App.GetRequiredService<AppPathProvider>();
        DataContext = _viewModel;
        // Sets the panel visibility for the initial selection once every named element exists.
        UpdateSectionVisibility();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Copies each edited field back one by one; a setting added to the view model must also be
        // copied here, or it is lost on save.
        _settings.LanguageCode = _viewModel.LanguageCode;
        _settings.StartWithWindows = _viewModel.StartWithWindows;
        _settings.StartMinimizedToTray = _viewModel.StartMinimizedToTray;
        _settings.DebounceMilliseconds = _viewModel.DebounceMilliseconds;
        _settings.RescanIntervalMinutes = _viewModel.RescanIntervalMinutes;
        _settings.Cleanup.EnableRecycleBinCleanup = _viewModel.EnableRecycleBinCleanup;
        _settings.Cleanup.RecycleBinMaxAgeDays = _viewModel.RecycleBinMaxAgeDays;
        _settings.Cleanup.RecycleBinMaxSizeMb = _viewModel.RecycleBinMaxSizeMb;
        _settings.Cleanup.EnableWorkspaceCleanup = _viewModel.EnableWorkspaceCleanup;
        _settings.Cleanup.EnableHistoryCleanup = _viewModel.EnableHistoryCleanup;
        _settings.Cleanup.HistoryRetentionDays = _viewModel.HistoryRetentionDays;

        // A true DialogResult tells the ShowDialog caller to keep the changed settings.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowGeneralHelp_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpOverlay("SettingsHelp_General_Title", BuildGeneralHelpDocument());
    }

    private void ShowCleanupHelp_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpOverlay("SettingsHelp_Cleanup_Title", BuildCleanupHelpDocument());
    }

    private void ShowHistoryHelp_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpOverlay("SettingsHelp_History_Title", BuildHistoryHelpDocument());
    }

    private void CloseHelpOverlay_Click(object sender, RoutedEventArgs e)
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
    }

    private void CloseOperationOverlay_Click(object sender, RoutedEventArgs e)
    {
        OperationOverlay.Visibility = Visibility.Collapsed;
    }

    private void ShowRecycleBin_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so explorer has a path to open; the quotes keep a path with
        // spaces as one argument.
        Directory.CreateDirectory(_paths.RecycleBinPath);
        var startInfo = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{_paths.RecycleBinPath}\"",
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// async void because it is an event handler; an exception from the delete is caught here and
    /// shown in the overlay, whose close button then appears.
    /// </summary>
    private async void ClearHistoryNow_Click(object sender, RoutedEventArgs e)
    {
        var confirmation = MessageBox.Show(
            GetText("Confirm_ClearHistoryAll_Message"),
            GetText("Confirm_Delete_Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes leaves the history untouched.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Progress mode hides the close button, so the overlay stays up until the delete ends.
        ShowOperationOverlay("HistoryDelete_Title", "HistoryDelete_InProgress", showProgress: true);
        try
        {
            var summary = await _journalService.DeleteHistoryAsync();
            // The 1024d divisors force floating-point division, e.g. 5,242,880 bytes / 1024 / 1024
            // = 5.0 MB.
            var releasedMegabytes = summary.ReleasedBytes / 1024d / 1024d;
            // The format string receives deleted jobs, deleted items and megabytes as arguments 0,
            // 1 and 2.
            var message = string.Format(GetText("HistoryDelete_Result"), summary.DeletedJobs, summary.DeletedItems, releasedMegabytes);
            ShowOperationOverlay("HistoryDelete_Title", message, showProgress: false);
        }
        catch (Exception exception)
        {
            // The raw exception message is passed; ShowOperationOverlay shows it as-is unless it
            // matches a resource key.
            ShowOperationOverlay("Msg_Error", exception.Message, showProgress: false);
        }
    }

    private async void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        // The default name stamps local time as yyyyMMdd-HHmmss, so exports made at different
        // seconds get different names.
        var dialog = new SaveFileDialog
        {
            FileName = $"cydetra.guardian-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            Filter = "CSV (*.csv)|*.csv|Alle Dateien (*.*)|*.*"
        };

        // ShowDialog returns null or false on cancel; only an explicit true goes on to export.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ShowOperationOverlay("HistoryExport_Title", "HistoryExport_InProgress", showProgress: true);
        try
        {
            await _journalService.ExportHistoryCsvAsync(dialog.FileName);
            // No value from the export is read, so the result text is just a resource key that
            // ShowOperationOverlay resolves.
            ShowOperationOverlay("HistoryExport_Title", "HistoryExport_Result", showProgress: false);
        }
        catch (Exception exception)
        {
            ShowOperationOverlay("Msg_Error", exception.Message, showProgress: false);
        }
    }

    private void ShowHistoryBrowser_Click(object sender, RoutedEventArgs e)
    {
        // Opened modally with this window as owner and given the same journal service instance.
        var dialog = new HistoryBrowserDialog(_journalService)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"cydetra.guardian-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "ZIP (*.zip)|*.zip|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ShowOperationOverlay("DiagnosticsExport_Title", "DiagnosticsExport_InProgress", showProgress: true);
        try
        {
            // The version comes from App.CurrentVersion and is not read from the assembly.
            var result = await _diagnosticExportService.ExportAsync(dialog.FileName, App.CurrentVersion);
            // Same byte-to-megabyte conversion as for the history delete; this format takes only
            // argument 0.
            var megabytes = result.SizeBytes / 1024d / 1024d;
            var message = string.Format(GetText("DiagnosticsExport_Result"), megabytes);
            ShowOperationOverlay("DiagnosticsExport_Title", message, showProgress: false);
        }
        catch (Exception exception)
        {
            ShowOperationOverlay("Msg_Error", exception.Message, showProgress: false);
        }
    }

    /// <summary>
    /// The help content is replaced on each call, and each help button builds a new FlowDocument.
    /// </summary>
    private void ShowHelpOverlay(string titleKey, FlowDocument document)
    {
        HelpOverlayTitle.Text = GetText(titleKey);
        HelpOverlayContent.Document = document;
        HelpOverlay.Visibility = Visibility.Visible;
    }

    private void ShowOperationOverlay(string titleKey, string textKeyOrValue, bool showProgress)
    {
        OperationOverlayTitle.Text = GetText(titleKey);
        // The key is looked up as a string resource first and otherwise used literally, so callers
        // can pass either a key or ready text.
        OperationOverlayMessage.Text = TryFindResource(textKeyOrValue) is string resourceValue ? resourceValue : textKeyOrValue;
        OperationOverlayProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
        // The close button and the progress indicator are never visible together: the close button
        // appears only for a final result or an error.
        OperationOverlayCloseButton.Visibility = showProgress ? Visibility.Collapsed : Visibility.Visible;
        OperationOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An intro paragraph, then one "Label: description" paragraph per general setting, in
    /// on-screen order.
    /// </summary>
    private FlowDocument BuildGeneralHelpDocument()
    {
        var document = CreateHelpDocument();
        AddParagraph(document, GetText("SettingsHelp_General_Intro"));
        AddFieldExplanation(document, "Lbl_Language", "SettingsHelp_General_Language");
        AddFieldExplanation(document, "Lbl_StartWithWindows", "SettingsHelp_General_StartWithWindows");
        AddFieldExplanation(document, "Lbl_StartMinimized", "SettingsHelp_General_StartMinimized");
        AddFieldExplanation(document, "Lbl_Debounce", "SettingsHelp_General_Debounce");
        AddFieldExplanation(document, "Lbl_Rescan", "SettingsHelp_General_Rescan");
        return document;
    }

    private FlowDocument BuildCleanupHelpDocument()
    {
        var document = CreateHelpDocument();
        AddParagraph(document, GetText("SettingsHelp_Cleanup_Intro"));
        AddFieldExplanation(document, "Lbl_EnableRecycleBinCleanup", "SettingsHelp_Cleanup_EnableRecycleBinCleanup");
        AddFieldExplanation(document, "Lbl_RecycleBinMaxAgeDays", "SettingsHelp_Cleanup_RecycleBinMaxAgeDays");
        AddFieldExplanation(document, "Lbl_RecycleBinMaxSizeMb", "SettingsHelp_Cleanup_RecycleBinMaxSizeMb");
        AddFieldExplanation(document, "Lbl_EnableWorkspaceCleanup", "SettingsHelp_Cleanup_EnableWorkspaceCleanup");
        return document;
    }

    private FlowDocument BuildHistoryHelpDocument()
    {
        var document = CreateHelpDocument();
        AddParagraph(document, GetText("SettingsHelp_History_Intro"));
        AddFieldExplanation(document, "Lbl_EnableHistoryCleanup", "SettingsHelp_History_EnableHistoryCleanup");
        AddFieldExplanation(document, "Lbl_HistoryRetentionDays", "SettingsHelp_History_HistoryRetentionDays");
        AddFieldExplanation(document, "Btn_ShowHistory", "SettingsHelp_History_ShowHistory");
        AddFieldExplanation(document, "Btn_ClearHistoryNow", "SettingsHelp_History_ClearNow");
        AddFieldExplanation(document, "Btn_ExportHistory", "SettingsHelp_History_Export");
        AddFieldExplanation(document, "Btn_ExportDiagnostics", "SettingsHelp_History_Diagnostics");
        return document;
    }

    private FlowDocument CreateHelpDocument()
    {
        // Removes the default page padding and left-aligns text for display inside the overlay.
        return new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left
        };
    }

    private void AddParagraph(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 0, 0, 12)
        });
    }

    private void AddFieldExplanation(FlowDocument document, string labelKey, string descriptionKey)
    {
        // The bottom margin of 10 is a little less than the intro's 12, so field entries sit
        // closer together than the intro.
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 10)
        };
        // The label is resolved from the same resource key as the on-screen label, so both show
        // the same text, here in bold with a colon.
        paragraph.Inlines.Add(new Bold(new Run($"{GetText(labelKey)}: ")));
        paragraph.Inlines.Add(new Run(GetText(descriptionKey)));
        document.Blocks.Add(paragraph);
    }

    private string GetText(string resourceKey)
    {
        // A missing resource yields the key itself instead of null, so an untranslated entry shows
        // its key.
        return TryFindResource(resourceKey) is string text ? text : resourceKey;
    }

    private void SectionList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSectionVisibility();
    }

    private void UpdateSectionVisibility()
    {
        // Returns early if a named element is not yet assigned, such as when SelectionChanged
        // fires during InitializeComponent; the constructor's later call then sets the panels.
        if (SectionList is null
            || GeneralSectionPanel is null
            || CleanupSectionPanel is null
            || HistorySectionPanel is null)
        {
            return;
        }

        // Index 0, 1 and 2 map to general, cleanup and history; any other index, such as -1 with
        // no selection, collapses all three.
        GeneralSectionPanel.Visibility = SectionList.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        CleanupSectionPanel.Visibility = SectionList.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        HistorySectionPanel.Visibility = SectionList.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }
}
