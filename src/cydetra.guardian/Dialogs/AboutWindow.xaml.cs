/*
 * Fills an About dialog with application, runtime, license and third-party-library text, and
 * handles entering, deactivating and buying a license. Every label is looked up as a string
 * resource of the running WPF application, and a built-in literal is used when that lookup yields
 * no string. The constructor fills every section once. LoadLicenseInfo runs again when a newly
 * entered license is kept without a restart, and when an online deactivation returns false, so it
 * switches between the licensed and trial layouts. LoadLicenseInfo, EnterLicense_Click and
 * Deactivate_Click each build their own LicenseManagerConfig from the same five arguments and wait
 * synchronously for their server calls.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using License.Client;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Constants;

namespace cydetra.guardian.Dialogs;

// Inside cydetra.guardian the name Application is the rule-engine namespace; this file means WPF's.
using Application = System.Windows.Application;

/// <summary>
/// Code-Behind für den Info-Dialog
/// </summary>
public partial class AboutWindow : CydetraDlgWindow
{
    public AboutWindow()
    {
        // InitializeComponent creates the named text blocks and buttons from the XAML, and every
        // later step writes into them, so it must run first.
        InitializeComponent();
        
        // Version anzeigen
        var versionText = Application.Current?.TryFindResource("Lbl_Version") as string ?? "Version {0}";
        // The resource, or its fallback, is a format string whose {0} receives App.CurrentVersion:
        // with "Version {0}" and a version of 2.1, the block reads "Version 2.1".
        VersionTextBlock.Text = string.Format(versionText, App.CurrentVersion);
        
        // App-Informationen befüllen
        LoadAppInfo();
        
        // Lizenz-Informationen befüllen
        LoadLicenseInfo();
        
        // Drittbibliotheken laden
        LoadThirdPartyLibraries();
    }

    /// <summary>
    /// Lädt die App-Informationen und setzt sie in die Textblöcke
    /// </summary>
    private void LoadAppInfo()
    {
        // Application.Current is read through ?. and each lookup is cast with as string, so a null
        // application, a missing key or a non-string resource all lead to the literal fallback.
        var app = Application.Current;
        
        // Aktualisiere Beschreibung
        var descriptionText = app?.TryFindResource("Lbl_AppDescription") as string 
            ?? "Ein professioneller Bulk-Renamer für Windows";
        DescriptionTextBlock.Text = descriptionText;
        
        // Aktuelles Jahr für Copyright
        var year = DateTime.Now.Year;
        // The {0} placeholder gets the year from the local clock when the window is built, so the
        // displayed year follows the machine date without any edit.
        var copyrightText = app?.TryFindResource("Lbl_Copyright") as string 
            ?? "© {0} Jan Beispiel";
        CopyrightTextBlock.Text = string.Format(copyrightText, year);
        
        // Firma und Webseite
        var companyText = app?.TryFindResource("Lbl_Company") as string 
            ?? "vendor.example";
        CompanyTextBlock.Text = companyText;

        // Website_Click later launches whatever text ends up in this block, so a resource placed
        // under this key has to be something the shell can open.
        var websiteText = app?.TryFindResource("Lbl_Website") as string 
            ?? AppConstants.WebSiteUrl;
        WebsiteTextBlock.Text = websiteText;
        
        // .NET Version
        var dotnetVersion = System.Environment.Version.ToString();
        // Environment.Version is the version of the running runtime, so with a runtime of 8.0.1
        // the fallback format gives ".NET 8.0.1".
        var runtimeText = app?.TryFindResource("Lbl_RuntimeInfo") as string 
            ?? ".NET {0}";
        RuntimeTextBlock.Text = string.Format(runtimeText, dotnetVersion);
    }

    /// <summary>
    /// Lädt die verwendeten Drittbibliotheken
    /// </summary>
    private void LoadThirdPartyLibraries()
    {
        // The entries are anonymous objects in one implicitly typed array, so any added library
        // needs the same four string properties in the same order or the array will not compile.
        var libraries = new[]
        {
            new { Name = "AvalonEdit", Version = "6.3.1", License = "MIT", Url = "https://github.com/icsharpcode/AvalonEdit/blob/master/LICENSE" },
            new { Name = "CommunityToolkit.Mvvm", Version = "8.4.0", License = "MIT", Url = "https://github.com/CommunityToolkit/dotnet/blob/main/License.md" }
        };

        // Each library becomes four lines: name with a "v"-prefixed version, license, URL, and an
        // empty separator line.
        var sb = new StringBuilder();
        foreach (var lib in libraries)
        {
            sb.AppendLine($"{lib.Name} v{lib.Version}");
            sb.AppendLine($"License: {lib.License}");
            sb.AppendLine($"{lib.Url}");
            sb.AppendLine();
        }

        // TrimEnd removes the newlines left by the last separator, so the box does not end in
        // blank lines; with no entries the text is empty.
        ThirdPartyLibrariesTextBox.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lädt die Lizenz-Informationen und setzt sie in die UI-Elemente
    /// </summary>
    private void LoadLicenseInfo()
    {
        // Both counts start at 0 and keep that value when the status request returns null without
        // throwing.
        int? activationCounter = 0;
        int? maxActivations = 0;

        // The same five arguments appear in EnterLicense_Click and Deactivate_Click, so a change
        // to one of them has to be made in all three places.
        var config = new LicenseManagerConfig(
            "GUAR1",
            LicenseConstants.AppConfigFolderName,
            "vendor.example",
            "de",
            "https://operations.vendor.example");

        // A null result means no license is stored locally and selects the trial layout in the
        // else branch.
        var licenseInfo = LicenseManager.LoadLicense(config);

        if (licenseInfo != null)
        {
            try
            {
                // The status request is awaited synchronously with GetResult, so the constructor
                // does not return until the server answers or the call throws.
                var verifier = new License.Client.Verifier.LicenseOnlineVerifier(config.LicenseServerUrl, config.ApiKey);
                var statusResult = verifier.GetLicenseStatusAsync(licenseInfo.LicenseKey).GetAwaiter().GetResult();
                if (statusResult != null)
                {
                    activationCounter = statusResult.ActivationCounter;
                    maxActivations = statusResult.MaxActivations;
                }
            }
            catch
            {
                // Fallback auf gespeicherte Werte
                activationCounter = licenseInfo.ActivationCounter;
                // Only a thrown exception reaches this fallback, which uses the counts saved with
                // the local license; a null status result leaves both counts at 0.
                maxActivations = licenseInfo.MaxActivations;
            }

            // Lizenz vorhanden
            var app = Application.Current;
            // From here on only the locally stored license is used; the online request above
            // affects nothing but the activation counts.
            LicenseStatusTextBlock.Text = app?.TryFindResource("Lbl_LicenseStatus_Licensed") as string ?? "Status: Licensed Version";
            
            var holderText = app?.TryFindResource("Lbl_LicensedFor") as string ?? "Licensed for: {0} {1}";
            // The format receives first and last name as {0} and {1}, separated by the space in
            // the format string.
            LicenseHolderTextBlock.Text = string.Format(holderText, licenseInfo.FirstName, licenseInfo.LastName);
            
            var emailText = app?.TryFindResource("Lbl_Email_Value") as string ?? "E-mail: {0}";
            LicenseEmailTextBlock.Text = string.Format(emailText, licenseInfo.Email);
            
            var activationsText = app?.TryFindResource("Lbl_Activations") as string ?? "Activations: {0} / {1}";
            // A maximum of -1 is shown as ∞, so 3 activations against -1 give "Activations: 3 / ∞"
            // and 2 against 5 give "2 / 5"; a null maximum formats as an empty string.
            var maxValue = maxActivations == -1 ? "∞" : maxActivations.ToString();
            LicenseActivationsTextBlock.Text = string.Format(activationsText, activationCounter, maxValue);
            
            // A licensed installation offers only deactivation, so the enter and buy buttons are
            // collapsed.
            DeactivateButton.Visibility = Visibility.Visible;
            EnterLicenseButton.Visibility = Visibility.Collapsed;
            BuyLicenseButton.Visibility = Visibility.Collapsed;
            // Only the licensed branch sets the height to 700; the trial branch leaves the height
            // unchanged.
            Height = 700;
        }
        else
        {
            // Trial-Version
            var app = Application.Current;
            // Holder, e-mail and activation texts are cleared so that a rerun after a licensed
            // display leaves no old values behind.
            LicenseStatusTextBlock.Text = app?.TryFindResource("Lbl_LicenseStatus_Trial") as string ?? "Status: Unregistered Trial Version";
            LicenseHolderTextBlock.Text = string.Empty;
            LicenseEmailTextBlock.Text = string.Empty;
            LicenseActivationsTextBlock.Text = string.Empty;
            DeactivateButton.Visibility = Visibility.Collapsed;
            EnterLicenseButton.Visibility = Visibility.Visible;
            BuyLicenseButton.Visibility = Visibility.Visible;
        }
    }

    private void EnterLicense_Click(object sender, RoutedEventArgs e)
    {
        // This is the same configuration that LoadLicenseInfo builds; the verifier uses its
        // AppKey, LicenseServerUrl and ApiKey values.
        var config = new LicenseManagerConfig(
            "GUAR1",
            LicenseConstants.AppConfigFolderName,
            "vendor.example",
            "de",
            "https://operations.vendor.example");
        // Any exception from the dialogs, the verification or the save ends in the error box at
        // the end of this method and does not leave the handler.
        try
        {
            // Informationsmeldung anzeigen
            var app = Application.Current;
            var infoMessage = app?.TryFindResource("Msg_EnterLicense_Message") as string 
                ?? "Für den Betrieb dieser Software ist eine gültige Lizenz nötig. Bitte geben Sie diese Lizenz nun ein.";
            var infoTitle = app?.TryFindResource("Msg_EnterLicense_Title") as string 
                ?? "Lizenz eingeben";
            
            // The information box is modal, so the license dialog opens only after the user
            // confirms it.
            MessageBox.Show(infoMessage, infoTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);

            // LicenseDialog aus License.Client verwenden
            var licenseDialog = new LicenseDialog(config.LanguageCode);
            // Both a true dialog result and Result.IsSubmitted are required; cancelling or closing
            // the dialog ends the handler without a message.
            if (licenseDialog.ShowDialog() == true && licenseDialog.Result.IsSubmitted)
            {
                // Lizenz erstellen
                var licenseInfo = new LicenseInfo
                {
                    Email = licenseDialog.Result.Email?.Trim() ?? string.Empty,
                    LicenseKey = licenseDialog.Result.LicenseKey?.Trim() ?? string.Empty
                };

                // Lizenz online verifizieren
                var verifier = new License.Client.Verifier.LicenseVerifier(config.AppKey);
                // Key and e-mail were trimmed and nulls turned into empty strings above, so
                // VerifyLicense never receives null; onlineCheck: true also sends them to the
                // license server.
                var verificationResult = verifier.VerifyLicense(
                    licenseInfo.LicenseKey,
                    licenseInfo.Email,
                    onlineCheck: true,
                    licenseServerUrl: config.LicenseServerUrl,
                    licenseServerApiKey: config.ApiKey);

                // A null result and a result with IsValid false are treated alike and lead to the
                // warning in the else branch.
                if (verificationResult != null && verificationResult.IsValid)
                {
                    // Online-Status und Aktivierungsinfo aus Verifikation übernehmen
                    licenseInfo.IsValidOnline = verificationResult.IsValidOnline;
                    // The status and counts are copied into licenseInfo before it is saved, so the
                    // stored license carries them; LoadLicenseInfo falls back to these counts when
                    // its online request throws.
                    licenseInfo.IsActivated = verificationResult.IsActivated;
                    licenseInfo.ActivationCounter = verificationResult.ActivationCounter;
                    licenseInfo.MaxActivations = verificationResult.MaxActivations;

                    // Benutzer-Informationen laden und in die Lizenz übernehmen
                    try
                    {
                        // The name lookup may fail without stopping the activation: its catch sets
                        // empty names, and saving still takes place.
                        var userInfoVerifier = new License.Client.Verifier.LicenseOnlineVerifier(config.LicenseServerUrl, config.ApiKey);
                        var userInfo = userInfoVerifier.GetUserInfoAsync(licenseInfo.LicenseKey).GetAwaiter().GetResult();
                        if (userInfo != null)
                        {
                            // Null names from the server are stored as empty strings, so the
                            // "Licensed for" format never receives null.
                            licenseInfo.FirstName = userInfo.FirstName?.Trim() ?? string.Empty;
                            licenseInfo.LastName = userInfo.LastName?.Trim() ?? string.Empty;
                        }
                    }
                    catch
                    {
                        // Benutzer-Informationen konnten nicht geladen werden, setze leere Werte
                        licenseInfo.FirstName = string.Empty;
                        // This branch ends with both names empty, so the license saved next has no
                        // holder name.
                        licenseInfo.LastName = string.Empty;
                    }

                    // Lizenz lokal speichern
                    LicenseManager.SaveLicense(config, licenseInfo);

                    // Neustart-Nachricht anzeigen
                    var successMessage = app?.TryFindResource("Msg_LicenseActivated_Restart") as string 
                        ?? "Die Lizenz wurde erfolgreich aktiviert!\n\nDie Anwendung muss neu gestartet werden, damit alle Features freigeschaltet werden.\n\nMöchten Sie die Anwendung jetzt neu starten?";
                    var successTitle = app?.TryFindResource("Msg_LicenseActivated_SuccessTitle") as string 
                        ?? "Lizenz aktiviert";
                    // The license is saved before this question, so it stays stored whether the
                    // user picks Yes or No.
                    var result = MessageBox.Show(
                        successMessage,
                        successTitle,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Yes hands over to the restart; No reruns LoadLicenseInfo, which reads the
                    // license just saved and switches this window to the licensed layout.
                    if (result == MessageBoxResult.Yes)
                    {
                        RestartApplication();
                    }
                    else
                    {
                        // UI aktualisieren
                        LoadLicenseInfo();
                    }
                }
                else
                {
                    // The verifier's own message wins when a result exists; otherwise the resource
                    // text is used, and otherwise the literal.
                    var messageText = verificationResult?.Message 
                        ?? app?.TryFindResource("Msg_InvalidLicense_Message") as string
                        ?? "Die eingegebene Lizenz ist ungültig oder passt nicht zu dieser Anwendung.";
                    var messageTitle = app?.TryFindResource("Msg_InvalidLicense_Title") as string 
                        ?? "Lizenz ungültig";
                    MessageBox.Show(messageText,
                        messageTitle,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            var app = Application.Current;
            // The resource or fallback is a format string whose {0} receives the exception
            // message.
            var errorMessage = string.Format(app?.TryFindResource("Msg_LicenseError") as string ?? 
                "Fehler bei der Lizenzaktivierung:\n{0}", ex.Message);
            var errorTitle = app?.TryFindResource("Msg_Error") as string ?? "Fehler";
            MessageBox.Show(errorMessage,
                errorTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Startet die Anwendung neu
    /// </summary>
    private void RestartApplication()
    {
        // App.RequestRestart starts the new copy only after this one has exited and freed the
        // single-instance mutex.
        ((App)Application.Current).RequestRestart();
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var config = new LicenseManagerConfig(
            "GUAR1",
            LicenseConstants.AppConfigFolderName,
            "vendor.example",
            "de",
            "https://operations.vendor.example");
        
        // The license is read again from local storage; with none stored, the handler does nothing
        // and shows no message.
        var licenseInfo = LicenseManager.LoadLicense(config);
        if (licenseInfo != null)
        {
            var app = Application.Current;
            var confirmMessage = app?.TryFindResource("Msg_DeactivateLicense_Warning") as string 
                ?? "WARNUNG: Möchten Sie diese Lizenz wirklich deaktivieren?\n\nNach der Deaktivierung darf diese Software nicht mehr betrieben werden und die Anwendung wird beendet.\n\nDie Lizenz kann später erneut aktiviert werden, sofern das Aktivierungslimit nicht erreicht wurde.\n\nMöchten Sie fortfahren?";
            var confirmTitle = app?.TryFindResource("Msg_DeactivateLicense_Title") as string 
                ?? "Lizenz deaktivieren - Sicherheitsabfrage";
            // Only Yes continues; No leaves the license and the window unchanged.
            var result = MessageBox.Show(
                confirmMessage,
                confirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // A true result leads to the success message and shutdown; false shows no
                    // message and reloads the license section.
                    var success = License.Client.LicenseManager.DeactivateOnline(config, licenseInfo.LicenseKey);
                    if (success)
                    {
                        // Anwendung beenden nach erfolgreicher Deaktivierung
                        var successMessage = app?.TryFindResource("Msg_DeactivateLicense_Success") as string 
                            ?? "Die Lizenz wurde erfolgreich deaktiviert.\n\nDie Anwendung wird jetzt beendet.";
                        var successTitle = app?.TryFindResource("Msg_DeactivateLicense_SuccessTitle") as string 
                            ?? "Lizenz deaktiviert";
                        MessageBox.Show(
                            successMessage,
                            successTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        
                        // Shutdown runs only after the user has closed the success box, which is
                        // modal.
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        // UI aktualisieren, um aktuellen Stand zu zeigen
                        LoadLicenseInfo();
                    }
                }
                catch (Exception ex)
                {
                    // The resource or fallback is a format string whose {0} receives the exception
                    // message; the application reference from the outer block is reused here.
                    var errorMessage = app?.TryFindResource("Msg_DeactivateLicense_Error") as string 
                        ?? "Fehler bei der Deaktivierung:\n{0}\n\nDie Lizenz wurde möglicherweise nicht vollständig deaktiviert.";
                    var errorTitle = app?.TryFindResource("Msg_DeactivateLicense_ErrorTitle") as string 
                        ?? "Fehler";
                    MessageBox.Show(
                        string.Format(errorMessage, ex.Message),
                        errorTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
    }

    /// <summary>
    /// Closes the dialog without a DialogResult.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Website_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // The target is the text currently shown in the website block, meaning the resource
            // value or AppConstants.WebSiteUrl, not a fixed address.
            var url = WebsiteTextBlock.Text;
            // UseShellExecute set to true lets the shell open the address with the default
            // handler; any exception from the launch leads to the error box below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            var app = Application.Current;
            var errorMessage = app?.TryFindResource("Msg_UrlOpenError") as string ?? 
                "Die Seite konnte nicht geöffnet werden.";
            var errorTitle = app?.TryFindResource("Msg_Error") as string ?? "Fehler";
            MessageBox.Show(errorMessage,
                errorTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The purchase link always opens AppConstants.WebSiteUrl directly and ignores the text
            // shown in the website block.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = AppConstants.WebSiteUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            var app = Application.Current;
            var errorMessage = app?.TryFindResource("Msg_UrlOpenError") as string ?? 
                "Die Seite konnte nicht geöffnet werden.";
            var errorTitle = app?.TryFindResource("Msg_Error") as string ?? "Fehler";
            MessageBox.Show(errorMessage,
                errorTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
