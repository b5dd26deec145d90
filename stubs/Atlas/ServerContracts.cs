// Stand-in for the Atlas server's licence contracts (CALBEREL.Atlas): interfaces the licence server implements; the project calls none of their members.
namespace CALBEREL.Atlas
{
    public interface IATLicenseServer2
    {
    }

    public interface IATLicenseConfiguration2
    {
    }

    public interface IATLicenseUserConfigurationService
    {
    }

    public interface IATLicenseContingentConfiguration
    {
    }
}
