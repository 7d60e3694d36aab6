/*
 * Holds one constant: the URL of the product's legal terms page.
 */
namespace cydetra.guardian.Configuration;

public static class ProductLinks
{
    public const string LegalUrl = "https://www.softwarevendor.example/legal/eula/";
}
