namespace CALBEREL.Atlas.License.LicenseInfo
{
  using System;
  using System.Collections.Generic;

  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// State of the license file
  /// </summary>
  public enum LicenseInfoState
  {
    /// <summary>
    /// License file could not be loaded or contains no licenses
    /// </summary>
    LicenseFileError = 0,

    /// <summary>
    /// Use normal product functionality
    /// </summary>
    Valid,
    
    /// <summary>
    /// Invalid hardwareID -> atlas should not be started
    /// </summary>
    InvalidHardwareId,
  }

  /// <summary> Holds a list of all the product-feature-bundle combinations the customer has bought, 
  /// and offers a method to check if a call to a certain event type is available.</summary>
  internal interface ILicenseInfo : ILicenseReader
  {
    /// <summary>
    /// Property State contains the current status of the license file
    /// </summary>
    LicenseInfoState State { get; }

    /// <summary>
    /// Loads the license file from the given path, which we got from the registry.
    /// Checks for the right software hardwareID.
    /// </summary>
    /// <param name="path">Path to licensefolder</param>
    /// <exception cref="InvalidOperationException"> currentProductCode is -1 (not set) </exception>
    /// <exception cref="LicenseDateOutOfRangeException">
    /// e.g. UpdateLicense.EndDate &lt; ProductLicense.StartDate
    /// </exception>
    void Init( string path );

    /// <summary>
    /// Instances of all licenses (productlicense and updatelicenses) that are in the license file.
    /// </summary>
    List<ILICXmlProductLicense> GetLicenses();

    /// <summary>
    /// Gets the license package status description.
    /// </summary>
    /// <param name="fileBytes">The file bytes.</param>
    /// <param name="fileName">Name of the file.</param>
    string GetLicensePackageStateDescription( byte[] fileBytes, string fileName );
    
    /// <summary>
    /// reset the hardwareId to reset the timebomb
    /// </summary>
    void Reset();
    
    /// <summary>
    /// Check if a licensefile contains a valid hardwareId and return the informations
    /// </summary>
    /// <param name="pathToLicenseFiles">The folder where the license files are stored</param>
    /// <param name="fileName">Name of the license file</param>
    /// <param name="fileContent">Content of the license file</param>
    /// <returns>resultcode of the check process</returns>
    LicenseFileInfoResult IsValid( string pathToLicenseFiles, string fileName, string fileContent );

    /// <summary>
    /// Gets full path to currently used license file
    /// </summary>
    string GetCurrentLicenseFilePath();

    /// <summary>
    /// Gets informations about the currently installed license package.
    /// </summary>
    ATLicensePackage GetInstalledLicensePackage();

    /// <summary>
    /// Gets the total information about duration and start date of all software assurance licenses 
    /// </summary>
    ATSoftwareAssuranceInfo GetSoftwareAssuranceDate();

    /// <summary>
    /// Gets license informations 
    /// </summary>
    /// <returns>License informations</returns>
    ATLicensePackageInfo GetLicensePackageInformations();
  }
}
