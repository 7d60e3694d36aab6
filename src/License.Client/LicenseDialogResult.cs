/*
 * Holds the dialog's outcome; strings start empty rather than null.
 */
namespace License.Client
{
	public class LicenseDialogResult
	{
		public bool IsSubmitted { get; set; }
		public string Email { get; set; } = string.Empty;
		public string LicenseKey { get; set; } = string.Empty;
	}
}
