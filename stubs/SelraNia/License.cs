// Stand-in for SelraNia's licence check (the licence server and keys are not part of this project).
// It always refuses: no add-in is licensed, no e-mail domain is licensed, every licence value is 0.
using SelraNia.Common.Types;

namespace SelraNia.Server.License
{
    public static class LicenseLogic
    {
        public static bool IsAddinOK(string addinName, long subDomainID)
        {
            return false;
        }
    }

    public class ServerLicense
    {
        public static ServerLicense Instance { get; } = new ServerLicense();

        public LicenseData License { get; } = new LicenseData();

        public static bool CheckLicenseEmailDomain(string email)
        {
            return false;
        }
    }

    public class LicenseData
    {
        public LicenseSectionCollection LicenseCollection { get; } = new LicenseSectionCollection();
    }

    public class LicenseSectionCollection
    {
        public LicenseSection this[string section] { get { return new LicenseSection(); } }
    }

    public class LicenseSection
    {
        public int AsInt(string key)
        {
            return 0;
        }
    }

    public static class LicenseEnumsHelper
    {
        public static string SectionToString(LicenseSectionsEnum section)
        {
            return section.ToString();
        }
    }
}
