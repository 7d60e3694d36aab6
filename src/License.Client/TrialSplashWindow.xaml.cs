/*
 * Modal startup dialog that reads the trial state without counting a start and offers either to
 * enter a license or to continue. The constructor merges the chosen language's string resources
 * into the window for XAML. It then loads a second copy to fetch code-behind strings with German
 * fallbacks, and fills TrialInfoText and TrialHintText from the guard's state before setting
 * DataContext. Any status other than Active turns the continue button into a quit button. The
 * clicked button sets Result and DialogResult for the caller.
 */
using System.Windows;
using cydetra.Controls.CydetraWindowNS;

namespace License.Client;

public partial class TrialSplashWindow : CydetraDlgWindow
{
    /// <summary>
    /// Set once in the constructor without change notification; bindings see the values because
    /// DataContext is assigned afterwards.
    /// </summary>
    public string TrialInfoText { get; }
    public string TrialHintText { get; }

    /// <summary>
    /// Read by the caller after ShowDialog returns. It keeps the enum default if the window is
    /// closed without a button.
    /// </summary>
    public TrialSplashResult Result { get; private set; }

    public TrialSplashWindow(TrialGuard guard)
        : this(guard, "de")
    {
    }


    private string _languageCode = "";
    private bool _trialExpired;
    public TrialSplashWindow(TrialGuard guard, string languageCode)
    {
        InitializeComponent();
        // Loaded first, so XAML resource lookups resolve against the chosen language.
        LoadLanguageResource(languageCode);

        // Strings laden für Code-Behind
        _languageCode = languageCode;
        var dict = LoadLanguageResourceEx(languageCode);

        var key_TrialInfoText_Days  = GetString(dict, "Splash_TrialInfoText_Days",  "Verbleibende Tage");
        var key_TrialHintText_Days  = GetString(dict, "Splash_TrialHintText_Days",  "Seit erstem Start");
        var key_TrialInfoText_Starts = GetString(dict, "Splash_TrialInfoText_Starts","Verbleibende Starts");
        var key_TrialHintText_Starts = GetString(dict, "Splash_TrialHintText_Starts","Seit erstem Start");
        var key_TrialInfoText_Exit  = GetString(dict, "Splash_TrialInfoText_Exit",  "Die Testphase ist abgelaufen.");
        var key_TrialHintText_Esit  = GetString(dict, "Splash_TrialHintText_Esit",  "Bitte gib jetzt eine gültige Lizenz ein, um fortzufahren.");
        var key_Enter    = GetString(dict, "Splash_EnterLicense", "Lizenz eingeben");
        var key_Continue = GetString(dict, "Splash_Continue",     "Weiter testen");
        var key_ContinueExit = GetString(dict, "Splash_Continue_Quit", "Beenden");

        // GetStateUtc is used, so showing the splash never consumes a start. Expired and Tampered
        // both fall to the else branch.
        var st = guard.GetStateUtc(DateTime.UtcNow);
        if(st.Status==TrialStatus.Active)
        {
            // In day mode an Active state always has DaysLeft above 0. In start-only mode DaysLeft
            // is 0, so the run texts are shown. With both limits set, the day texts win.
            if (st.DaysLeft > 0)
            {
                TrialInfoText = $"{key_TrialInfoText_Days}: {st.DaysLeft}";
                TrialHintText = $"{key_TrialHintText_Days}: {st.DaysUsed}";
            }
            else
            {
                TrialInfoText = $"{key_TrialInfoText_Starts}: {st.RunsLeft}";
                TrialHintText = $"{key_TrialHintText_Starts}: {st.RunCount}";
            }
            btnContinue.Content = key_Continue;
        }
        else
        {
            TrialInfoText = $"{key_TrialInfoText_Exit}";
            TrialHintText = $"{key_TrialHintText_Esit}";
            btnContinue.Content = key_ContinueExit;
            _trialExpired = true;
        }
        DataContext = this; // falls Bindings verwendet werden
    }
	
	/// <summary>
	/// A blank code maps to "de", and other codes are lower-cased to form the resource name, e.g.
	/// "EN" loads Strings.en.xaml. If loading throws, the German dictionary is merged instead and
	/// any further error is ignored.
	/// </summary>
	private void LoadLanguageResource(string languageCode)
	{
		try
		{
			// Beispiel: "pack://application:,,,/License.Client;component/Resources/Strings.de.xaml"
			var lang = string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode.ToLowerInvariant();
			var uri = new Uri($"/License.Client;component/Resources/Strings.{lang}.xaml", UriKind.Relative);
			var dict = new ResourceDictionary { Source = uri };
			// Fenster-lokal mergen, überschreibt ggf. globale Resources
			this.Resources.MergedDictionaries.Add(dict);
		}
		catch
		{
			// Fallback auf de
			try
			{
				var uri = new Uri($"/License.Client;component/Resources/Strings.de.xaml", UriKind.Relative);
				this.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = uri });
			}
			catch { }
		}
	}

    /// <summary>
    /// Setting DialogResult requires the window to be shown with ShowDialog; WPF throws otherwise.
    /// </summary>
    private void EnterLicense_Click(object sender, RoutedEventArgs e)
    {
        Result = TrialSplashResult.EnterLicense;
        DialogResult = true;
        Close();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // For an expired trial this button means quit, so DialogResult is false.
        if (_trialExpired)
        {
            Result = TrialSplashResult.Exit;
            DialogResult = false;
            Close();
        }
        else
        {
            Result = TrialSplashResult.ContinueTrial;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Uses the same lookup as LoadLanguageResource but returns the dictionary without merging it.
    /// It ends with an empty dictionary, so GetString always has something to query.
    /// </summary>
    private static ResourceDictionary LoadLanguageResourceEx(string languageCode)
    {
        var lang = string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode.ToLowerInvariant();
        try
        {
            var uri = new Uri($"/License.Client;component/Resources/Strings.{lang}.xaml", UriKind.Relative);
            return new ResourceDictionary { Source = uri };
        }
        catch
        {
            try
            {
                var uri = new Uri($"/License.Client;component/Resources/Strings.de.xaml", UriKind.Relative);
                return new ResourceDictionary { Source = uri };
            }
            catch { return new ResourceDictionary(); }
        }
    }

    /// <summary>
    /// Missing keys, non-string values and lookup errors all return the German fallback.
    /// </summary>
    private static string GetString(ResourceDictionary dict, string key, string fallback)
    {
        try
        {
            if (dict != null && dict.Contains(key))
            {
                var s = dict[key] as string;
                if (s != null) return s;
            }
        }
        catch { }
        return fallback;
    }
}
