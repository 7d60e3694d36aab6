/*
 * Lets the user pick an interface language code from six fixed options, with the code passed to
 * the constructor preselected. The window binds to a private observable state object, and the
 * public SelectedLanguageCode reads the current value back from that state. Continue closes the
 * dialog with DialogResult true.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Models;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Dialogs;

public partial class LanguageSelectionDialog : CydetraDlgWindow
{
    private readonly LanguageSelectionState _state = new();

    public LanguageSelectionDialog(string defaultLanguageCode)
    {
        InitializeComponent();

        // The passed code replaces the "de" field default before binding.
        _state.SelectedLanguageCode = defaultLanguageCode;
        DataContext = _state;
    }

    public string SelectedLanguageCode => _state.SelectedLanguageCode;

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private sealed partial class LanguageSelectionState : ObservableObject
    {
        /// <summary>
        /// The toolkit source generator turns this field into a SelectedLanguageCode property that
        /// raises change notifications.
        /// </summary>
        [ObservableProperty]
        private string _selectedLanguageCode = "de";

        /// <summary>
        /// Display names are looked up once, when the state object is created.
        /// </summary>
        public IReadOnlyList<LanguageOption> Languages { get; } =
        [
            new LanguageOption { Code = "de", DisplayName = LocalizationHelper.GetString("Language_German") },
            new LanguageOption { Code = "en", DisplayName = LocalizationHelper.GetString("Language_English") },
            new LanguageOption { Code = "fr", DisplayName = LocalizationHelper.GetString("Language_French") },
            new LanguageOption { Code = "it", DisplayName = LocalizationHelper.GetString("Language_Italian") },
            new LanguageOption { Code = "es", DisplayName = LocalizationHelper.GetString("Language_Spanish") },
            new LanguageOption { Code = "pl", DisplayName = LocalizationHelper.GetString("Language_Polish") }
        ];
    }
}
