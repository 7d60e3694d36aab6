/*
 * Checks a remote JSON manifest for a newer version and, if one exists, asks the user whether to
 * open the update page in the browser. CheckForUpdateAndPromptAsync downloads and parses the
 * manifest and compares versions. It then calls ShowPromptAndMaybeOpenBrowser, first switching to
 * the WPF dispatcher thread when it is not already on it. That helper shows either
 * UpdatePromptWindow or a MessageBox, as UpdateCheckOptions selects, and launches the page only on
 * a yes answer. Failures end the check silently.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using System.Text.Json;
using cydetra.Update.Models;

namespace cydetra.Update
{
    public static class SimpleUpdateChecker
    {
        /// <summary>
        /// Prüft per manifestUrl, ob eine neue Version verfügbar ist. Wenn ja,
        /// zeigt ein Dialog und bei Bestätigung wird updatePageUrl geöffnet.
        /// </summary>
        public static async Task CheckForUpdateAndPromptAsync(string manifestUrl, string currentVersion, UpdateCheckOptions? options = null)
        {
            // A null options argument means all defaults: a MessageBox prompt with the German
            // texts.
            options ??= new UpdateCheckOptions();

            try
            {
                // A missing URL or version ends the check before any network call.
                if (string.IsNullOrWhiteSpace(manifestUrl) || string.IsNullOrWhiteSpace(currentVersion))
                    return;

                using var http = new HttpClient();
                // ConfigureAwait(false) lets the rest of the method run on a pool thread, which is
                // why the dispatcher check below is needed.
                var json = await http.GetStringAsync(manifestUrl).ConfigureAwait(false);
                // Case-insensitive matching lets keys such as latestVersion fill LatestVersion.
                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, jsonOptions);
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
                    return;

                // Version.TryParse needs two to four numeric parts, so a value like 2 or 1.2-beta
                // stops the check.
                if (!Version.TryParse(manifest.LatestVersion, out var availVer))
                    return;
                if (!Version.TryParse(currentVersion, out var localVer))
                    return;

                // Versions are compared part by part as numbers, so 1.2.10 beats 1.2.9, and 1.2.0
                // counts as newer than 1.2 because a missing part ranks lower.
                if (availVer <= localVer)
                    return; // keine Aktion nötig

                // Show prompt on main thread (if UI available)
                if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                {
                    // Invoke runs the prompt on the UI thread, since WPF windows and message boxes
                    // belong to that thread.
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ShowPromptAndMaybeOpenBrowser(manifest, options).ConfigureAwait(false);
                    });
                }
                else
                {
                    await ShowPromptAndMaybeOpenBrowser(manifest, options).ConfigureAwait(false);
                }
            }
            catch
            {
                // Swallow exceptions von Netzwerk/JSON etc., nicht blockierend
            }
        }

        /// <summary>
        /// Runs synchronously and blocks while the modal prompt is open; the returned task is
        /// always already complete.
        /// </summary>
        private static Task ShowPromptAndMaybeOpenBrowser(UpdateManifest manifest, UpdateCheckOptions options)
        {
            try
            {
                bool result;
                if (options.UseCustomDialog)
                {
                    try
                    {
                        var win = new UpdatePromptWindow(
                            options.PromptMessage,
                            options.PromptTitle,
                            options.YesButtonText,
                            options.NoButtonText
                        );

                        // Setting the main window as owner keeps the dialog above it.
                        if (Application.Current?.MainWindow != null)
                            win.Owner = Application.Current.MainWindow;

                        // Anything but true, such as closing via the title bar, counts as no.
                        result = win.ShowDialog() == true;
                    }
                    catch
                    {
                        // Falls das benutzerdefinierte Fenster fehlschlägt, Fallback auf MessageBox
                        var mb = MessageBox.Show(options.PromptMessage, options.PromptTitle, MessageBoxButton.YesNo, options.MessageBoxImage);
                        result = mb == MessageBoxResult.Yes;
                    }
                }
                else
                {
                    var mb = MessageBox.Show(options.PromptMessage, options.PromptTitle, MessageBoxButton.YesNo, options.MessageBoxImage);
                    result = mb == MessageBoxResult.Yes;
                }

                if (result)
                {
                    var url = manifest.UpdatePageUrl;
                    // Only absolute http or https addresses are opened; a file path or relative
                    // link is skipped without notice.
                    if (!string.IsNullOrWhiteSpace(url)
                        && Uri.TryCreate(url, UriKind.Absolute, out var pageUri)
                        && (pageUri.Scheme == Uri.UriSchemeHttp || pageUri.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            // UseShellExecute hands the URL to the shell, which opens it in the
                            // default browser.
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                        catch
                        {
                            // ignore remote open failure
                        }
                    }
                }
            }
            catch
            {
                // ignore dialog errors
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Optionen für die Update-Prüfung; erlaubt benutzerdefinierten Dialog
    /// oder Verwendung der WPF MessageBox.
    /// </summary>
    public class UpdateCheckOptions
    {
        public bool UseCustomDialog { get; set; } = false;
        public string PromptMessage { get; set; } = "Es ist eine neue Version verfügbar. Soll die Webseite mit dem Update geöffnet werden?";
        public string PromptTitle { get; set; } = "Update verfügbar";
        public string YesButtonText { get; set; } = "Ja";
        public string NoButtonText { get; set; } = "Nein";
        /// <summary>
        /// Used only by the MessageBox prompt, not by UpdatePromptWindow.
        /// </summary>
        public MessageBoxImage MessageBoxImage { get; set; } = MessageBoxImage.Information;
    }
}
