/*
 * Wraps a signed license package and keeps a converted list of its product licenses, from which
 * expiration dates, assurance data and filtered license lists are derived. Assigning the package,
 * through the constructor or Init, rebuilds that list. Licenses whose numeric version is below 9
 * are dropped, and each license with product code 0 and edition 3 is replaced by two licenses
 * built from copies of its signed XML object. Lookups pick the license with the latest parsable
 * MM/dd/yyyy date for product code 41 (GetAssurance) or 9 (GetServer), and dates are returned as
 * yyyyMMdd strings, or empty when unparsable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CALBEREL.Atlas.XML.License;

namespace CALBEREL.Atlas.License.LicenseInfo
{
  internal class LICXmlLicensePackageWrapper
  {
    /// <summary>
    /// Starts with an empty package, so the converted list and the accessors work before Init is
    /// called.
    /// </summary>
    public LICXmlLicensePackageWrapper()
    {
      Package = new LICXmlLicensePackage();
      FilePath = string.Empty;
    }

    /// <summary>
    /// Replaces the package; the Package setter then discards the previous converted list and
    /// rebuilds it.
    /// </summary>
    public void Init(LICXmlLicensePackage package, string filePath)
    {
      Package = package;
      FilePath = filePath;
    }

    /// <summary>
    /// Returns the assurance date unformatted. The result is true whenever an assurance license
    /// exists, even if its date is empty or not in MM/dd/yyyy form.
    /// </summary>
    public bool TryGetAssuranceExpirationDateRawValue(out string date)
    {
      date = string.Empty;

      var spv = GetAssurance();

      if (spv == null)
      {
        return false;
      }

      date = spv.ExpirationDate;
      return true;
    }

    /// <summary>
    /// Gets the expiration date that is checked in setup for displaying warnings 
    /// </summary>
    public string GetExpirationDateThatIsCheckedBySetup()
    {
      var spv    = GetAssurance();
      var server = GetServer();

      // Precedence is: both dates present picks the one IsServerLongerValidThanSpv favours, then
      // the assurance date alone, then the assembly build date when neither has one, and finally
      // the server date alone.
      if (HasExpirationDate(spv) && HasExpirationDate(server))
      {
        // Example: Comparison of assurance and server date are only valid if both are in format MMDDYYYY.
        return GetFormatedExpirationDate(IsServerLongerValidThanSpv(server, spv) ? server.ExpirationDate : spv.ExpirationDate);
      }

      if (HasExpirationDate(spv))
      {
        return GetFormatedExpirationDate(spv.ExpirationDate);
      }

      if (!HasExpirationDate(server))
      {
        return GetExpirationDateFromThisAssembly();
      }
      
      return GetFormatedExpirationDate(server.ExpirationDate);
    }

    /// <summary>
    /// Whitespace-only dates count as missing, so such a license falls through to the next case in
    /// the caller.
    /// </summary>
    private bool HasExpirationDate(ILICXmlProductLicense license)
    {
      return license != null && string.IsNullOrWhiteSpace(license.ExpirationDate) == false;
    }

    /// <summary>
    /// If only the server date parses, the server wins. If only the assurance date parses, or
    /// neither does, the result is false and the assurance date is used. Equal dates also give
    /// false.
    /// </summary>
    private bool IsServerLongerValidThanSpv(ILICXmlProductLicense server, ILICXmlProductLicense assurance)
    {
      var canParseServer    = TryParseExpirationDateExact(server.ExpirationDate, out var serverExpiration);
      var canParseAssurance = TryParseExpirationDateExact(assurance.ExpirationDate, out var assuranceExpiration);

      if (canParseServer && canParseAssurance)
      {
        return serverExpiration > assuranceExpiration;
      }

      return canParseServer;
    }

    private bool TryParseExpirationDateExact(string expiration, out DateTime expirationDate)
    {
      return DateTime.TryParseExact(expiration, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None,
                                    out expirationDate);
    }

    private ILICXmlProductLicense GetServer()
    {
      // The product code is compared as the string "9", so a code written as "09" does not match.
      bool Predicate(ILICXmlProductLicense license)
      {
        return license.ProductInfo.Code == 9.ToString();
      }
      return GetLicenseWithLongestValidity(Predicate);
    }

    private ILICXmlProductLicense GetLicenseWithLongestValidity(Func<ILICXmlProductLicense, bool> predicate)
    {
      var licenses = GetLicenses(predicate);
      return GetLicenseWithLongestValidity(licenses);
    }

    /// <summary>
    /// Returns null rather than an empty list when nothing matches; GetLicenseWithLongestValidity
    /// treats null the same as empty.
    /// </summary>
    private List<ILICXmlProductLicense> GetLicenses(Func<ILICXmlProductLicense, bool> predicate)
    {
      if (GetAllProductLicenseElements().Count(predicate) == 0)
      {
        return null;
      }

      return GetAllProductLicenseElements().Where(predicate).ToList();
    }

    /// <summary>
    /// Unparsable dates sort as DateTime.MinValue, so they lose to any valid date.
    /// OrderByDescending is stable, so among equal dates the license earliest in the list is
    /// returned.
    /// </summary>
    private ILICXmlProductLicense GetLicenseWithLongestValidity(List<ILICXmlProductLicense> licenses)
    {
      if (licenses == null || licenses.Any() == false)
      {
        return null;
      }

      return licenses.OrderByDescending(x => TryParseExpirationDateExact(x.ExpirationDate, out var expiration) ? expiration : DateTime.MinValue).First();
    }

    public string GetAssuranceExpirationDate()
    {
      var spv = GetAssurance();

      if (spv != null)
      {
        return GetFormatedExpirationDate(spv.ExpirationDate);
      }

      return string.Empty;
    }

    private ILICXmlProductLicense GetAssurance()
    {
      bool Predicate(ILICXmlProductLicense license)
      {
        return license.ProductInfo.Code == 41.ToString();
      }
      return GetLicenseWithLongestValidity(Predicate);
    }

    /// <summary>
    /// Reorders a value parsed with the exact MM/dd/yyyy format into the eight-digit form yyyyMMdd.
    /// Input in any other layout gives an empty string.
    /// </summary>
    private string GetFormatedExpirationDate(string expirationDate)
    {
      if (DateTime.TryParseExact(expirationDate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
      {
        return $"{date:yyyy}{date:MM}{date:dd}";
      }

      return string.Empty;
    }

    /// <summary>
    /// Uses the first ATVersionDateAttribute on the assembly that holds this class. If there is
    /// none, or its BuildDate is unset, the result is empty.
    /// </summary>
    private string GetExpirationDateFromThisAssembly()
    {
      var objects = GetType().Assembly.GetCustomAttributes(false);

      foreach (var obj in objects)
      {
        if (obj is ATVersionDateAttribute attribute)
        {
          if (attribute.BuildDate.HasValue == false)
          {
            return string.Empty;
          }

          return $"{attribute.BuildDate.Value:yyyy}{attribute.BuildDate.Value:MM}{attribute.BuildDate.Value:dd}";
        }
      }

      return string.Empty;
    }

    /// <summary>
    /// Gets assurance data for displaying warnings 
    /// </summary>
    public string GetAssuranceVersion()
    {
      var spv = GetAssurance();

      if (spv == null)
      {
        return string.Empty;
      }

      // The result is non-empty whenever an assurance license exists, because the labels are
      // always present even if the product info values are empty.
      return $"Edition:{spv.ProductInfo.Edition}_Version:{spv.ProductInfo.Version}_Bundle:{spv.ProductInfo.Bundle}";
    }

    /// <summary>
    /// Checks whether the assurance contains the expiration date and the version that is important for licensing.
    /// </summary>
    public bool ContainsAssuranceData()
    {
      // The version string is never empty for an existing assurance, so this in effect checks that
      // an assurance license exists and its date parses as MM/dd/yyyy.
      return string.IsNullOrEmpty(GetAssuranceExpirationDate()) == false && string.IsNullOrEmpty(GetAssuranceVersion()) == false;
    }

    /// <summary>
    /// Gets the edition of the assurance. Returns string.Empty if assurance is not available.
    /// </summary>
    public string GetAssuranceEdition()
    {
      var spv = GetAssurance();

      if (spv == null)
      {
        return string.Empty;
      }

      return spv.ProductInfo.Edition;
    }

    public void ClearLicenses()
    {
      // Iterates a copy returned by GetAllProductLicenseElements, so removing entries from the
      // converted list does not disturb the enumeration. Only the converted list changes, not the
      // package.
      GetAllProductLicenseElements().Cast<ILICXmlProductLicense>().ForEach(lic => RemoveProductLicense(lic));
    }

    public bool ContainsLicensesWithOldVersion()
    {
      // Reads the package's own list, because licenses with a version below 9 were already left
      // out of the converted list.
      var licensesForOlderServer = Package.GetAllProductLicenseElements().Count(IsLicenseForOlderServer);
      return licensesForOlderServer > 0;
    }
    #region accessor
    private LICXmlLicensePackage m_licensePackage;
    public string FilePath { get; private set; }

    /// <summary>
    /// Holds the licenses after conversion. All license lookups other than
    /// ContainsLicensesWithOldVersion read this list rather than the package.
    /// </summary>
    private List<ILICXmlProductLicense> m_convertedProductLicenses = new List<ILICXmlProductLicense>();

    private LICXmlLicensePackage Package
    {
      get => m_licensePackage;
      set
      {
        m_licensePackage = value;
        // Conversion runs on every assignment, which keeps the list in step with the current
        // package.
        ConvertProductLicenses();
      }
    }

    internal string LicenseNumber => Package.LicenseNumber;
    internal string Version => Package.Version;
    internal string SystemID => Package.SystemID;
    internal string ComputerIdentifier => Package.ComputerIdentifier;
    internal string Email => Package.Email;
    internal string CustomerDataName => Package.CustomerDataName;
    internal string CustomerDataStreetAndHouseNo => Package.CustomerDataStreetAndHouseNo;
    internal string CustomerDataZIPCode => Package.CustomerDataZIPCode;
    internal string CustomerDataCity => Package.CustomerDataCity;
    internal string CustomerDataCountry => Package.CustomerDataCountry;
    internal string InfoTextDE => Package.InfoTextDE;
    internal string InfoTextEN => Package.InfoTextEN;
    internal string WarningTextDE => Package.WarningTextDE;
    internal string WarningTextEN => Package.WarningTextEN;

    /// <summary>
    /// Matches by Guid and removes only the first license with that Guid.
    /// </summary>
    private void RemoveProductLicense(ILICXmlProductLicense lic)
    {
      var index = m_convertedProductLicenses.FindIndex(a_lic => a_lic.Guid == lic.Guid);
      if (index >= 0)
      {
        m_convertedProductLicenses.RemoveAt(index);
      }
    }

    /// <summary>
    /// Returns a copy, so callers can change it without touching the converted list.
    /// </summary>
    internal List<ILICXmlProductLicense> GetAllProductLicenseElements()
    {
      return m_convertedProductLicenses.ToList();
    }

    internal List<ILICXmlProductLicense> ProductLicenseElements(LicenseType a_type)
    {
      return m_convertedProductLicenses.Where(a_lic => a_lic.LicenseType == a_type).ToList();
    }
    #endregion accessor

    private void ConvertProductLicenses()
    {
      // A new list is built instead of clearing the old one, so a copy handed out earlier is
      // unaffected.
      m_convertedProductLicenses = new List<ILICXmlProductLicense>();

      foreach (var licenseNode in Package.GetAllProductLicenseElements())
      {
        if (IsLicenseForOlderServer(licenseNode))
        {
          continue;
        }

        if (IsOfficePlus(licenseNode))
        {
          // The two replacement licenses keep the concrete type of the original: full, demo, or,
          // for any other type, update.
          var twoLicenseXmlNodes = CreateOfficeAndOfficePlusPackXml(licenseNode);
          foreach (var xmlNode in twoLicenseXmlNodes)
          {
            if (licenseNode is LICXmlProductLicense)
            {
              m_convertedProductLicenses.Add(new LICXmlProductLicense(xmlNode));
            }
            else if (licenseNode is LICXmlProductDemoLicense)
            {
              m_convertedProductLicenses.Add(new LICXmlProductDemoLicense(xmlNode));
            } 
            else
            {
              m_convertedProductLicenses.Add(new LICXmlProductUpdateLicense(xmlNode));
            }
          }
          continue;
        }

        m_convertedProductLicenses.Add(licenseNode);
      }
    }

    private static bool IsLicenseForOlderServer(ILICXmlProductLicense a_license)
    {
      // A version that is not an integer is kept. For example, "8" is dropped, while "9" and "10"
      // are kept.
      return int.TryParse(a_license.ProductInfo.Version, out int parsedVersion) && parsedVersion < 9;
    }

    private static List<System.Xml.XmlNode> CreateOfficeAndOfficePlusPackXml(ILICXmlProductLicense a_originalLicense)
    {
      var result = new List<System.Xml.XmlNode>();
      // Both nodes come from the element named "object" (matched case-insensitively) directly
      // below the first child of the signed document.
      System.Xml.XmlDocument originalSignXml = a_originalLicense.GetSignedXml();

      System.Xml.XmlNode signatureObjectNode = GetSignaturObject(originalSignXml.FirstChild);
      System.Xml.XmlNode officeNode = CreateOfficeNode(signatureObjectNode);
      result.Add(officeNode);
      System.Xml.XmlNode officePlusPackNode = CreateOfficePlusPackNode(signatureObjectNode);
      result.Add(officePlusPackNode);

      return result;
    }

    private static System.Xml.XmlNode GetSignaturObject(System.Xml.XmlNode a_node)
    {
      foreach (System.Xml.XmlNode xmlNode in a_node)
      {
        if (xmlNode.Name.ToLower() == "object")
          return xmlNode;
      }
      return null;
    }

    /// <summary>
    /// Works on a separate XmlDocument loaded from the node's markup, so the original signed XML is
    /// left unchanged. Only Edition and the descriptions are rewritten; the product code stays as
    /// it was.
    /// </summary>
    private static System.Xml.XmlNode CreateOfficeNode(System.Xml.XmlNode a_originalNode)
    {
      var doc = new System.Xml.XmlDocument();
      doc.LoadXml(a_originalNode.OuterXml);
      foreach (System.Xml.XmlNode node in doc.FirstChild.ChildNodes)
      {
        switch (node.Name)
        {
          case "ProductInfo":
            foreach (System.Xml.XmlAttribute attribute in node.Attributes)
            {
              switch (attribute.Name)
              {
                case "Edition":
                  attribute.Value = 1.ToString();
                  break;
                case "Description":
                  attribute.Value = "XPhone Connect - OFFICE";
                  break;
              }
            }
            break;
          case "Description":
            node.InnerText = "XPhone Connect - OFFICE";
            break;
        }
      }
      return doc.FirstChild;
    }

    /// <summary>
    /// Also built from its own copy. Besides setting code 44 and edition 2, it sets the lease time
    /// to 14400 and empties ProductSpecificInformations, since RemoveAll drops both its child nodes
    /// and its attributes.
    /// </summary>
    private static System.Xml.XmlNode CreateOfficePlusPackNode(System.Xml.XmlNode a_originalNode)
    {
      var doc = new System.Xml.XmlDocument();
      doc.LoadXml(a_originalNode.OuterXml);
      foreach (System.Xml.XmlNode node in doc.FirstChild.ChildNodes)
      {
        switch (node.Name)
        {
          case "ProductInfo":
            foreach (System.Xml.XmlAttribute attribute in node.Attributes)
            {
              switch (attribute.Name)
              {
                case "Code":
                  attribute.Value = 44.ToString();
                  break;
                case "Edition":
                  attribute.Value = "2";
                  break;
                case "Description":
                  attribute.Value = "XPhone Connect - OFFICE PLUS PACK";
                  break;
              }
            }
            break;
          case "Description":
            node.InnerText = "XPhone Connect - OFFICE PLUS PACK";
            break;
          case "LeaseTime":
            node.InnerText = "14400";
            break;
          case "ProductSpecificInformations":
            node.RemoveAll();
            break;
        }
      }
      return doc.FirstChild;
    }

    private static bool IsOfficePlus(ILICXmlProductLicense a_license)
    {
      // Both code and edition must parse as integers. Code 0 with edition 3 qualifies, and a
      // missing ProductInfo gives false.
      return a_license.ProductInfo != null
        && int.TryParse(a_license.ProductInfo.Code, out int code) && int.TryParse(a_license.ProductInfo.Edition, out int edition) && code == 0 && edition == 3;
    }
  }
}
