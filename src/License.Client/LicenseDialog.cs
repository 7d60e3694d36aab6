/*
 * Shows a modal license-entry window whose text comes from a per-language string dictionary merged
 * at construction. Activate stores the trimmed-later email and key in Result with IsSubmitted true
 * and closes with DialogResult true. Cancel stores an unsubmitted result and closes with false.
 * Callers read Result after ShowDialog returns. A third button opens a web page in the default
 * browser and warns if that fails.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using cydetra.Controls.CydetraWindowNS;

namespace License.Client
{
	public partial class LicenseDialog : CydetraDlgWindow
	{
		/// <summary>
		/// Starts unsubmitted, so closing the window by other means leaves IsSubmitted false.
		/// </summary>
		public LicenseDialogResult Result { get; private set; } = new LicenseDialogResult();

		public LicenseDialog() : this("de") { }

		public LicenseDialog(string languageCode)
		{
			this.InitializeComponent();
			LoadLanguageResource(languageCode);
		}

		private void LoadLanguageResource(string languageCode)
		{
			try
			{
				// Blank or null becomes "de"; otherwise lowercased, so "EN" loads Strings.en.xaml.
				var code = string.IsNullOrWhiteSpace(languageCode) ? "de" : languageCode.ToLowerInvariant();
				var dict = new ResourceDictionary { Source = new Uri($"/License.Client;component/Resources/Strings.{code}.xaml", UriKind.Relative) };
				this.Resources.MergedDictionaries.Add(dict);
			}
			catch
			{
				// Fallback to German
				try
				{
					// Drops every merged dictionary, including any from XAML, before adding
					// German; a second failure is ignored.
					this.Resources.MergedDictionaries.Clear();
					this.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/License.Client;component/Resources/Strings.de.xaml", UriKind.Relative) });
				}
				catch { }
			}
		}

		private void Activate_Click(object sender, RoutedEventArgs e)
		{
			Result = new LicenseDialogResult
			{
				IsSubmitted = true,
				Email = this.txtEmail.Text ?? string.Empty,
				LicenseKey = this.txtLicense.Text ?? string.Empty
			};
			this.DialogResult = true;
			this.Close();
		}


		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Result = new LicenseDialogResult { IsSubmitted = false };
			this.DialogResult = false;
			this.Close();
		}

		private void BuyLicense_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = "https://www.melvavan.net",
					UseShellExecute = true
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"Die Webseite konnte nicht geöffnet werden: " + ex.Message,
					"Fehler",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
			}
		}
	}
}
