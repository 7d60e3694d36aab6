/*
 * Looks up a string resource by key, returning the key itself when it is not found.
 */
namespace cydetra.guardian.Helpers
{
    public static class LocalizationHelper
    {
        public static string GetString(string key)
        {
            return System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
        }
    }
}
