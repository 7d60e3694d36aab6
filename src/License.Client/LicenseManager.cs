#if WINDOWS
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Windows;
using License.Client.Verifier;

namespace License.Client
{
	/// <summary>
	/// Konfiguration des License Managers für WPF-Anwendungen.
	/// Lizenzdaten werden unter ApplicationData\CompanyFolder\AppConfigFolderName\license.dat gespeichert.
	/// </summary>
	public class LicenseManagerConfig
	{
		/// <summary>
		/// Optionale URL und API Key für den Lizenzserver. Falls gesetzt, überschreiben sie die Umgebungsvariablen.
		/// </summary>
		public string LicenseServerUrl { get; set; }
		public string ApiKey { get; set; }
        /// <summary>
        /// Produkt-ID der Anwendung (z. B. "cydetra.fax").
        /// </summary>
        public string AppKey { get; set; }
        /// <summary>
        /// Ordnername unter ApplicationData für AppData-Speicherung der Lizenz.
        /// </summary>
        public string AppConfigFolderName { get; set; }
        /// <summary>
        /// Unternehmensordner unter ApplicationData, Standard ist "melvavan.net".
        /// </summary>
        public string CompanyFolder { get; set; }
        /// <summary>
        /// Sprachcode für Lizenzdialog und Meldungen, z. B. "de" oder "en". Standard: "de".
        /// </summary>
        public string LanguageCode { get; set; } = "de";

        public LicenseManagerConfig(string appKey = null, string appConfigFolderName = null, string companyFolder = null, string languageCode = "de", string licenseServerUrl = null, string apiKey = null)
		{
			AppKey = appKey ?? string.Empty;
			AppConfigFolderName = appConfigFolderName ?? string.Empty;
			CompanyFolder = string.IsNullOrWhiteSpace(companyFolder) ? "melvavan.net" : companyFolder;
			LanguageCode = string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode;
			LicenseServerUrl = licenseServerUrl;
			ApiKey = apiKey;
		}
	}

	public static class LicenseManager
    {
        /// <summary>
        /// Prüft gültige Lizenz oder Trial (Standard: 14 Tage). Falls Trial abgelaufen, wird der normale Lizenzdialog erzwungen.
        /// Rückgabe false => Anwendung sollte beendet werden.
        /// </summary>
        public static bool EnsureLicensedOrTrial(LicenseManagerConfig config, int? trialDays = 14, int? trialRuns = null)
        {
            var appProductId = config.AppKey ?? "cydetra.app";
            var guard = new TrialGuard(appProductId, trialDays, trialRuns);
            return EnsureLicensedOrTrial(config, guard);
        }

		/// <summary>
		/// Variante mit konfigurierbarer Trial-Guard-Instanz.
		/// </summary>
		public static bool EnsureLicensedOrTrial(LicenseManagerConfig config, TrialGuard trialGuard)
		{
            try
            {
            if (valid(config))
                return true; // Gültige Lizenz

            var nowUtc = DateTime.UtcNow;
            var state = trialGuard.GetStateUtc(nowUtc);

            var app = Application.Current;
            var prevMode = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            if (app != null)
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (state.Status == TrialStatus.Active)
                {
                    try
                    {
                        var splash = new TrialSplashWindow(trialGuard, config.LanguageCode);
                        var ok = splash.ShowDialog() == true;
                        if (ok && splash.Result == TrialSplashResult.EnterLicense)
                        {
                            // Falls Lizenz eingegeben und valide -> true, sonst Trial weiter nutzen
                            var licOk = TryCollectValidateAndSave(config);
                            if (licOk)
                                return true;
                        }
                    }
                    catch { }

                    // Erfolgreichen Trial-Start verbuchen
                    try { trialGuard.RegisterSuccessfulStart(nowUtc); } catch { }
                    return true;
                }
                // Trial nicht (mehr) aktiv => Lizenz verpflichtend
                var licensed = TryCollectValidateAndSave(config);
                return licensed;
            }
            finally
            {
                if (app != null)
                    app.ShutdownMode = prevMode;
            }
            }
            catch
            {
                return false;
            }
        }

        private static bool TryCollectValidateAndSave(LicenseManagerConfig config)
        {
            try
            {
                // Load resources
                var dict = LoadLanguageResource(config?.LanguageCode);
                if (!IsInternetAvailable())
                {
                    var offlineMsg = GetString(dict, "Msg_ActivationOffline_Message", "Die Software kann nicht aktiviert werden, da keine Internetverbindung besteht. Bitte stellen Sie eine Internetverbindung her und versuchen Sie es erneut.");
                    var offlineTitle = GetString(dict, "Msg_ActivationOffline_Title", "Keine Internetverbindung");
                    MessageBox.Show(offlineMsg, offlineTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current?.Shutdown();
                    Environment.Exit(1);
                    return false;
                }
                var info = new LicenseInfo();

                // Den internen Dialog zur Lizenzeingabe nutzen
                var dlg = new LicenseDialog(config.LanguageCode);
                // Informativer Hinweis vor Anzeige
                var title = GetString(dict, "Msg_EnterLicense_Title", "Lizenz eingeben");
                var message = GetString(dict, "Msg_EnterLicense_Message", "Für den Betrieb dieser Software ist eine gültige Lizenz nötig. Bitte geben Sie diese Lizenz nun ein.");
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                var ok = dlg.ShowDialog();
                if (ok == true && dlg.Result.IsSubmitted)
                {
                    info.Email = dlg.Result.Email?.Trim() ?? string.Empty;
                    info.LicenseKey = dlg.Result.LicenseKey?.Trim() ?? string.Empty;

                    // AppKey-basierte Prüfung
                    var result = VerifyWithAppKey(config, info);
                    if (result != null && result.IsValid)
                    {
                        info.IsValidOnline = result.IsValidOnline;
                        info.IsActivated = result.IsActivated;
                        info.ActivationCounter = result.ActivationCounter;
                        info.MaxActivations = result.MaxActivations;

						// Online-Nutzerinfos abrufen (FirstName, LastName)
						try
						{
							var licenseServerUrl = !string.IsNullOrWhiteSpace(config.LicenseServerUrl) ? config.LicenseServerUrl : Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
							var apiKey = !string.IsNullOrWhiteSpace(config.ApiKey) ? config.ApiKey : Environment.GetEnvironmentVariable("LICENSE_SERVER_API_KEY");
							using var online = new LicenseOnlineVerifier(licenseServerUrl, apiKey);
							var userInfo = online.GetUserInfoAsync(info.LicenseKey).GetAwaiter().GetResult();
							if (userInfo != null)
							{
								info.FirstName = userInfo.FirstName?.Trim() ?? string.Empty;
								info.LastName = userInfo.LastName?.Trim() ?? string.Empty;
							}
						}
						catch
						{
							// still okay, continue
							info.FirstName = string.Empty;
							info.LastName = string.Empty;
						}

						// Credentials lokal speichern
						SaveLicense(config, info);
                        return true;
                    }
                    else
                    {
                        // Ungültige Lizenz: Meldung anzeigen
                        var invalidMsg = GetString(dict, "Msg_InvalidLicense_Message", "Die eingegebene Lizenz ist ungültig oder passt nicht zu dieser Anwendung.");
                        var invalidTitle = GetString(dict, "Msg_InvalidLicense_Title", "Lizenz ungültig");
                        if (result != null && !string.IsNullOrWhiteSpace(result.Message))
                        {
                            invalidMsg = result.Message;
                        }
                        MessageBox.Show(invalidMsg, invalidTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        DeleteLicense(config);
                        return false;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        private static ResourceDictionary LoadLanguageResource(string languageCode)
        {
            var code = string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode.ToLowerInvariant();
            try
            {
                return new ResourceDictionary { Source = new Uri($"/License.Client;component/Resources/Strings.{code}.xaml", UriKind.Relative) };
            }
            catch
            {
                try
                {
                    return new ResourceDictionary { Source = new Uri("/License.Client;component/Resources/Strings.de.xaml", UriKind.Relative) };
                }
                catch
                {
                    return new ResourceDictionary();
                }
            }
        }

        private static string GetString(ResourceDictionary dict, string key, string fallback)
        {
            try
            {
                if (dict != null && dict.Contains(key))
                {
                    var val = dict[key] as string;
                    if (val != null) return val;
                }
            }
            catch { }
            return fallback;
        }

        private static LicenseVerificationResult VerifyWithAppKey(LicenseManagerConfig config, LicenseInfo info)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(info.LicenseKey))
                    return LicenseVerificationResult.Invalid("Lizenzschlüssel ist leer.");
                var verifier = new LicenseVerifier(config.AppKey);
                var result = verifier.VerifyLicense(info.LicenseKey, info.Email, true, config.LicenseServerUrl, config.ApiKey);
                return result;
            }
            catch (Exception ex)
            {
                return LicenseVerificationResult.Invalid("Fehler bei der Lizenzprüfung: " + ex.Message);
            }
        }
		
		public static bool valid(LicenseManagerConfig config)
		{
			var info = LoadLicense(config);
			if (info == null)
				return false;
			// Lizenzschlüssel aus lokal gespeicherter Datei vorhanden?
			if (string.IsNullOrWhiteSpace(info.LicenseKey))
				return false;
			// Basic Online-(Re)Validierung: nach Start erneut prüfen, sobald Internet verfügbar ist.
			try
			{
				// Falls nicht aktiviert: versuchen, direkt online zu aktivieren (nach Nachfrage)
                if (!info.IsActivated)
				{
                    if (!IsInternetAvailable())
                    {
                        var offlineMsg = Application.Current?.TryFindResource("Msg_ActivationOffline_Message") as string ?? "Die Software kann nicht aktiviert werden, da keine Internetverbindung besteht. Bitte stellen Sie eine Internetverbindung her und versuchen Sie es erneut.";
                        var offlineTitle = Application.Current?.TryFindResource("Msg_ActivationOffline_Title") as string ?? "Keine Internetverbindung";
                        MessageBox.Show(offlineMsg, offlineTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        Application.Current?.Shutdown();
                        Environment.Exit(1);
                        return false;
                    }
                    var prompt = Application.Current?.TryFindResource("Msg_ActivateLicense_Prompt") as string ?? "Die Lizenz ist lokal vorhanden, aber noch nicht aktiviert. Jetzt online aktivieren?";
                    var promptTitle = Application.Current?.TryFindResource("Msg_ActivateLicense_Title") as string ?? "Lizenz aktivieren";
                    var result = MessageBox.Show(prompt, promptTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                    {
                        Application.Current?.Shutdown();
                        Environment.Exit(1);
                        return false;
                    }
					try
					{
						var licenseServerUrl = !string.IsNullOrWhiteSpace(config.LicenseServerUrl) ? config.LicenseServerUrl : Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
						var apiKey = !string.IsNullOrWhiteSpace(config.ApiKey) ? config.ApiKey : Environment.GetEnvironmentVariable("LICENSE_SERVER_API_KEY");
						if (string.IsNullOrWhiteSpace(licenseServerUrl))
						{
							var noServer = Application.Current?.TryFindResource("Msg_ActivateLicense_NoServer") as string ?? "Lizenzserver-Konfiguration fehlt.";
							var t = Application.Current?.TryFindResource("Msg_ActivateLicense_Title") as string ?? "Lizenzaktivierung";
							MessageBox.Show(noServer, t, MessageBoxButton.OK, MessageBoxImage.Error);
							Application.Current?.Shutdown();
							Environment.Exit(1);
							return false;
						}
						using var online = new LicenseOnlineVerifier(licenseServerUrl, apiKey);
							var resp = online.ActivateAsync(info.LicenseKey).GetAwaiter().GetResult();
						{
							if (resp == null)
							{
                                var noResp = Application.Current?.TryFindResource("Msg_ActivateLicense_NoResponse") as string ?? "Aktivierung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung.";
                                var t = Application.Current?.TryFindResource("Msg_ActivateLicense_Title") as string ?? "Lizenzaktivierung";
                                MessageBox.Show(noResp, t, MessageBoxButton.OK, MessageBoxImage.Error);
								Application.Current?.Shutdown();
								Environment.Exit(1);
								return false;
							}
							if (string.Equals(resp.Activation, "successful", StringComparison.OrdinalIgnoreCase))
							{
								try
								{
									info.IsActivated = true;
									info.ActivationCounter = resp.ActivationCounter;
									info.MaxActivations = resp.MaxActivations;
									// Falls noch keine Namen vorhanden sind, jetzt nachladen
									if (string.IsNullOrWhiteSpace(info.FirstName) && string.IsNullOrWhiteSpace(info.LastName))
									{
										try
										{
											var user = online.GetUserInfoAsync(info.LicenseKey).GetAwaiter().GetResult();
											if (user != null)
											{
												info.FirstName = user.FirstName?.Trim() ?? string.Empty;
												info.LastName = user.LastName?.Trim() ?? string.Empty;
											}
										}
										catch { /* still okay */ }
									}
									SaveLicense(config, info);
								}
								catch { }
							}
							else
							{
								var reason = resp.Reason ?? "Aktivierung fehlgeschlagen";
								var t = Application.Current?.TryFindResource("Msg_ActivateLicense_Title") as string ?? "Lizenzaktivierung";
								MessageBox.Show(reason, t, MessageBoxButton.OK, MessageBoxImage.Error);
                                    Application.Current?.Shutdown();
                                    Environment.Exit(1);
                                    return false;
                            }
                        }
					}
					catch
					{
                        var msg = Application.Current?.TryFindResource("Msg_ActivateLicense_Error") as string ?? "Aktivierung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.";
					var t = Application.Current?.TryFindResource("Msg_ActivateLicense_Title") as string ?? "Lizenzaktivierung";
					MessageBox.Show(msg, t, MessageBoxButton.OK, MessageBoxImage.Error);
						Application.Current?.Shutdown();
						Environment.Exit(1);
						return false;
					}
				}
            // Online-Prüfung auf Gültigkeit
            if (IsInternetAvailable())
            {
                try
                {
                    var licenseServerUrl = !string.IsNullOrWhiteSpace(config.LicenseServerUrl) ? config.LicenseServerUrl : Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
                    var apiKey = !string.IsNullOrWhiteSpace(config.ApiKey) ? config.ApiKey : Environment.GetEnvironmentVariable("LICENSE_SERVER_API_KEY");
                    if (!string.IsNullOrWhiteSpace(licenseServerUrl))
                    {
                        using (var online = new LicenseOnlineVerifier(licenseServerUrl, apiKey))
                        {
                            var status = online.GetLicenseStatusAsync(info.LicenseKey).GetAwaiter().GetResult();
                            if (status != null && !status.IsValid)
                            {
                                var reason = status.Reason ?? "Lizenz ist nicht mehr gültig";
                                var t = Application.Current?.TryFindResource("Msg_License_Title") as string ?? "Lizenz";
                                MessageBox.Show(reason, t, MessageBoxButton.OK, MessageBoxImage.Error);
                                Application.Current?.Shutdown();
                                Environment.Exit(1);
                                return false;
                            }
                        }
                    }
                }
                catch { }
            }
            return true;
			}
			catch
			{
				return false;
			}
		}

		// Lizenzinfo (verschlüsselt) unter ApplicationData\CompanyFolder\AppConfigFolderName\license.dat ablegen
		public static void SaveLicense(LicenseManagerConfig config, LicenseInfo info)
		{
			var folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				config.CompanyFolder,
				config.AppConfigFolderName);
			Directory.CreateDirectory(folder);
			var file = Path.Combine(folder, "license.dat");
			var json = JsonSerializer.Serialize(info);
			var dataBytes = Encoding.UTF8.GetBytes(json);
			var entropyBytes = Encoding.UTF8.GetBytes(config.AppConfigFolderName);
			var protectedData = ProtectedData.Protect(dataBytes, entropyBytes, DataProtectionScope.CurrentUser);
			File.WriteAllBytes(file, protectedData);
		}

		public static LicenseInfo LoadLicense(LicenseManagerConfig config)
		{
			try
			{
				var folder = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					config.CompanyFolder,
					config.AppConfigFolderName);
				var file = Path.Combine(folder, "license.dat");
				if (!File.Exists(file))
					return null;
				var protectedData = File.ReadAllBytes(file);
				var entropyBytes = Encoding.UTF8.GetBytes(config.AppConfigFolderName);
				var unprotectedData = ProtectedData.Unprotect(protectedData, entropyBytes, DataProtectionScope.CurrentUser);
				var json = Encoding.UTF8.GetString(unprotectedData);
				return JsonSerializer.Deserialize<LicenseInfo>(json);
			}
			catch
			{
				return null;
			}
		}
		public static void DeleteLicense(LicenseManagerConfig config)
		{
			var folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				config.CompanyFolder,
				config.AppConfigFolderName);
			var file = Path.Combine(folder, "license.dat");
			if (File.Exists(file))
				File.Delete(file);
		}

		public static bool DeactivateOnline(LicenseManagerConfig config, string licenseKey)
		{
			if (string.IsNullOrWhiteSpace(licenseKey))
			{
				MessageBox.Show("Kein Lizenzschlüssel angegeben.", "Lizenz deaktivieren", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
			try
			{
				var licenseServerUrl = !string.IsNullOrWhiteSpace(config.LicenseServerUrl) ? config.LicenseServerUrl : Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
				var apiKey = !string.IsNullOrWhiteSpace(config.ApiKey) ? config.ApiKey : Environment.GetEnvironmentVariable("LICENSE_SERVER_API_KEY");
				using var online = new LicenseOnlineVerifier(licenseServerUrl, apiKey);
				var resp = online.DeactivateAsync(licenseKey).GetAwaiter().GetResult();
				if (resp == null)
				{
					MessageBox.Show("Keine Antwort vom Lizenzserver.", "Lizenz deaktivieren", MessageBoxButton.OK, MessageBoxImage.Warning);
					return false;
				}

				var sb = new System.Text.StringBuilder();
				if (!string.IsNullOrEmpty(resp.Deactivation))
				{
					sb.AppendLine($"Deaktivierung: {resp.Deactivation}");
				}
				if (resp.ActivationCounter.HasValue)
				{
					sb.AppendLine($"Aktivierungszähler: {resp.ActivationCounter}");
				}
				if (resp.MaxActivations.HasValue)
				{
					sb.AppendLine($"Maximale Aktivierungen: {resp.MaxActivations}");
				}
				if (!string.IsNullOrEmpty(resp.Reason))
				{
					sb.AppendLine($"Grund: {resp.Reason}");
				}
				MessageBox.Show(sb.Length > 0 ? sb.ToString() : "Deaktivierung abgeschlossen.", "Lizenz deaktivieren", MessageBoxButton.OK, MessageBoxImage.Information);

				// Status in lokaler Lizenzdatei zurücksetzen (falls vorhanden)
				try
				{
					var info = LoadLicense(config);
					if (info != null)
					{
						info.IsActivated = false;
						// Falls vom Server zurückgegeben, Zähler/Max-Aktivierungen ebenfalls aktualisieren
						if (resp.ActivationCounter.HasValue) info.ActivationCounter = resp.ActivationCounter;
						if (resp.MaxActivations.HasValue) info.MaxActivations = resp.MaxActivations;
						SaveLicense(config, info);
					}
				}
				catch { }

				return true;
			}
			catch
			{
				MessageBox.Show("Deaktivierung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung.", "Lizenz deaktivieren", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
		}

		/// <summary>
		/// Einfacher Online-Check: GET-Anfrage an https://www.google.com
		/// </summary>
		private static bool IsInternetAvailable()
		{
			try
			{
				using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
				var response = client.GetAsync("https://www.google.com").GetAwaiter().GetResult();
				return response.IsSuccessStatusCode;
			}
			catch
			{
				return false;
			}
		}
	}
}
#endif
