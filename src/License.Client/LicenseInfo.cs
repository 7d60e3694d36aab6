/*
 * Holds a license's key, owner and activation state; strings start empty, and both activation
 * counts are nullable.
 */
namespace License.Client
{
	public class LicenseInfo
	{
		public string LicenseKey { get; set; } = string.Empty;
		public string Email { get; set; } = string.Empty;
		public string FirstName { get; set; } = string.Empty;
		public string LastName { get; set; } = string.Empty;
		public bool IsValidOnline { get; set; }
		public bool IsActivated { get; set; }
		public int? ActivationCounter { get; set; }
		public int? MaxActivations { get; set; }
	}
}
