// Stand-in for the maker's licence XML library (CALBEREL.Atlas.XML.License): the kinds of licence a licence file holds.
namespace CALBEREL.Atlas.XML.License
{
    public enum LicenseType
    {
        ReferenceLicense,
        TestLicense,
        NotForResaleLicense,
        Product = ReferenceLicense,
        Demo = TestLicense
    }
}
