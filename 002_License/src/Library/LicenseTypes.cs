/*
 * License type ids as compared against LicenseType.LicenseTypeId, numbered one to five.
 */
namespace License.Library
{
    public enum LicenseTypes
    {
        Vollversion = 1,
        Testversion = 2,
        Mietversion = 3,
        Kostenlos = 4,
        KostenlosDemoBenutzt = 5
    }
}
