namespace CALBEREL.Atlas.License.ATSingleLicenseClientBuilder
{
  using System;
  using System.Collections;
  using System.IO;
  using System.Text;

  using CALBEREL.Atlas.License.LeasedLicense;
  using CALBEREL.Atlas.Log;
  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// Base-class for all Builder implementations
  /// </summary>
  internal abstract class BuilderBase<TSingleLicenseClient> where TSingleLicenseClient : ATSingleLicenseClient
  {
    /// <summary>
    /// Called by Builds of subclass to create the client instance
    /// </summary>
    /// <returns></returns>
    protected abstract TSingleLicenseClient BuildClient();

    /// <summary>
    /// Contains the input of the build process
    /// </summary>
    protected LicenseResponse Response { get; private set; }

    /// <summary>
    /// Build license client with parameters from incomming license response
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    public TSingleLicenseClient Build( LicenseResponse response )
    {
      // Response must be set before BuildClient runs, because subclasses read it through the
      // protected helpers. It holds only the latest input, so one builder instance serves one
      // Build call at a time.
      Response = response;

      //BuildClient will be calledby subclass to get the final license client
      TSingleLicenseClient client = BuildClient();
      // Logging runs after the client exists, since the message includes the client's type and
      // license state.
      LogInfos( client );
      return client;
    }

    /// <summary>
    /// Any exception while logging is swallowed, so a build never fails because of its log message.
    /// </summary>
    private void LogInfos( TSingleLicenseClient client )
    {
      try
      {
        // Skips building the message when DEBUGHIGH logging is off.
        if (!LicenseLogService.InstanceEx.IsLogEnabled( ATLogLevel.DEBUGHIGH ))
          return;

        string logSource = GetLogSource();
        string msg = GetLogMessage( client );
        LicenseLogService.InstanceEx.LOG_DEBUGHIGH( logSource, msg );
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Gets the string for log source
    /// </summary>
    /// <returns></returns>
    protected string GetLogSource()
    {
      // For example, "Licenses - 'BuilderForLeasedLicense'" for that subclass.
      return string.Format("Licenses - '{0}'", GetType().Name );
    }

    private string GetLogMessage( TSingleLicenseClient client )
    {
      StringBuilder builder = new StringBuilder();
      builder.AppendFormat( "Create '{0}'", client.GetType().Name );
      builder.AppendLine();

      builder.AppendFormat( "LicenseOwner: '{0}'", GetLicenseOwnerId() );
      builder.AppendLine();

      ATLicenseProductInfo atProductInfo = GetProductInfo();
      builder.AppendFormat( "Code: '{0}' Version: '{1}' Edition: '{2}' Bundle: '{3}'",
                            atProductInfo.Code, atProductInfo.Version, atProductInfo.Edition, atProductInfo.Bundle );
      builder.AppendLine();

      builder.AppendFormat( "State: '{0}'", client.LicenseState );
      return builder.ToString();
    }

    /// <summary>
    /// Get instance of <see cref="ATLicenseProductInfo"/>
    /// </summary>
    /// <returns></returns>
    protected ATLicenseProductInfo GetProductInfo()
    {
      return new ATLicenseProductInfo( Response.ProductInfo.Code, Response.ProductInfo.Edition, Response.ProductInfo.Version);
    }

    /// <summary>
    /// Get license owner even if empty, using empty Guid
    /// </summary>
    /// <returns></returns>
    protected ATGuid GetLicenseOwnerId()
    {
      // Response.UsedBy is parsed as the owner id, and the log message relies on it as well.
      return ATGuid.Parse( Response.UsedBy );
    }

    /// <summary>
    /// Gets licnese id
    /// </summary>
    /// <returns></returns>
    protected ATGuid GetLicenseId()
    {
      return Response.XmlSingleLicense.Guid;
    }

    /// <summary>
    /// Gets lfNr of license
    /// </summary>
    /// <returns></returns>
    protected int GetLicenseLfNr()
    {
      return Response.XmlSingleLicense.LicenseLfNr;
    }

    /// <summary>
    /// returns calculated productinfo instance fitting for license
    /// </summary>
    /// <returns></returns>
    protected ATLicenseProductInfo GetLicenseProductInfo()
    {
      return new ATLicenseProductInfo(Response.ProductInfo.Code,
                                      Response.ProductInfo.Edition, 
                                      Response.ProductInfo.Version );
    }

    /// <summary>
    /// Get leasetime-value in seconds from xml-interfaces
    /// </summary>
    /// <returns></returns>
    protected int GetLeaseTime()
    {
      return Response.XmlSingleLicense.ResultedLeaseTime;
    }

    /// <summary>
    /// Get product specific informations
    /// </summary>
    /// <returns></returns>
    protected Hashtable GetProductSpecificInformations()
    {
      return Response.XmlSingleLicense.ProductSpecificInformations;
    }

    /// <summary>
    /// Create contained at license
    /// </summary>
    /// <returns></returns>
    protected IATLicense GetAtLicense()
    {
      // Every license type other than LicenseType.Product is treated as a demo license.
      return Response.XmlSingleLicense.License.GetLicenseType() == LicenseType.Product ? CreateProductLicense() : CreateDemoLicense();
    }

    /// <summary>
    /// Create product license instance
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidDataException"></exception>
    protected IATLicense CreateProductLicense()
    {
      // Product licenses and product update licenses both map to ATProductLicense with the same
      // fields. Any other type throws InvalidDataException.
      LICXmlProductLicense productLicense = Response.XmlSingleLicense.License as LICXmlProductLicense;
      if (productLicense != null)
      {
        return new ATProductLicense( productLicense.Guid, 
                                     productLicense.SerialNumber, 
                                     productLicense.Description, 
                                     productLicense.ProductInfo.ToLicenseProductInfo(), 
                                     productLicense.LeaseTime, 
                                     productLicense.LicenseCount, 
                                     productLicense.LicenseForUsers, 
                                     productLicense.ProductSpecificInformations, 
                                     productLicense.SupplyChannel );
      }
        
      LICXmlProductUpdateLicense updateLicense = Response.XmlSingleLicense.License as LICXmlProductUpdateLicense;
      if (updateLicense != null)
      {
        return new ATProductLicense( updateLicense.Guid,
                                     updateLicense.SerialNumber,
                                     updateLicense.Description,
                                     updateLicense.ProductInfo.ToLicenseProductInfo(),
                                     updateLicense.LeaseTime,
                                     updateLicense.LicenseCount,
                                     updateLicense.LicenseForUsers,
                                     updateLicense.ProductSpecificInformations,
                                     updateLicense.SupplyChannel );
      }
      throw new InvalidDataException( "Response.XmlSingleLicense.License is not of type 'LICXmlProductLicense' or 'LICXmlProductUpdateLicense'"  );
    }

    /// <summary>
    /// Create license instance for product demo license
    /// </summary>
    /// <returns></returns>
    protected IATLicense CreateDemoLicense()
    {
      // This is a direct cast, so a non-demo license here throws InvalidCastException rather than
      // InvalidDataException.
      LICXmlProductDemoLicense demoLicense = (LICXmlProductDemoLicense) Response.XmlSingleLicense.License;
      return new ATProductDemoLicense( demoLicense.Guid, 
                                       demoLicense.Description, 
                                       demoLicense.ProductInfo.ToLicenseProductInfo(), 
                                       demoLicense.LeaseTime, 
                                       demoLicense.LicenseCount, 
                                       demoLicense.LicenseForUsers, 
                                       demoLicense.ProductSpecificInformations, 
                                       demoLicense.ExpirationDate  );
    }

    /// <summary>
    /// Crates list of ATProductUpdateLicense out of response instance
    /// </summary>
    /// <returns></returns>
    protected ArrayList GetUpdateLicenseList()
    {
      return new ArrayList();
    }

    /// <summary>
    /// Converts the given arrayList of licenseDataObjects to an attbinarydatas object, which can be returned as property to the user.
    /// </summary>
    /// <returns></returns>
    protected ATLicenseBinaryDatas GetBinaryDatas()
    {
      return LICConverts.ToATLicenseBinaryDatas( Response.XmlSingleLicense.BinaryDatas );
    }
  }
}
