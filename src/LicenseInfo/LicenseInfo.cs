namespace CALBEREL.Atlas.License.LicenseInfo
{
  using System;
  using System.Collections.Generic;
  using System.IO;

  using CALBEREL.Atlas.License.HardwareId;
  using CALBEREL.Atlas.Log;
  using CALBEREL.Atlas.XML.License;

  /// <summary>
  /// The licenses of the current license file, kept only while its hardware id matches this server.
  /// </summary>
  internal class LicenseInfo : ILicenseInfo
  {
    private const string LogSource = "ATLicenseServer - LicenseInfo";

    private readonly IHardwareId _hardwareId;
    private readonly ILicenseInfoFileParser _parser;
    private LICXmlLicensePackageWrapper _wrapper;

    public LicenseInfo()
      : this( new HardwareId(), new LicenseInfoFileParser() )
    {
    }

    internal LicenseInfo( IHardwareId hardwareId, ILicenseInfoFileParser parser )
    {
      _hardwareId = hardwareId;
      _parser = parser;
      _wrapper = new LICXmlLicensePackageWrapper();
    }

    public LicenseInfoState State { get; private set; }

    public void Init( string path )
    {
      // The wrapper and state are reset first, so a failed load leaves no licenses from a previous
      // file.
      _wrapper = new LICXmlLicensePackageWrapper();
      State = LicenseInfoState.LicenseFileError;

      if ( !TryParse( path, out var package, out var reason ) )
      {
        LicenseLogService.InstanceEx.LOG_ERROR( ATLogEventType.ERROR, LogSource, $"License file '{path}' not loaded: {reason}" );
        return;
      }

      _wrapper.Init( package, path );
      if ( !IsForThisHardware( package ) )
      {
        // FilePath stays set while the licenses are cleared, so Reset can still delete a file
        // meant for other hardware, and the package fields remain readable.
        _wrapper.ClearLicenses();
        State = LicenseInfoState.InvalidHardwareId;
        LicenseLogService.InstanceEx.LOG_ERROR( ATLogEventType.ERROR, LogSource, $"License file '{path}' is for hardware id '{package.ComputerIdentifier}'" );
        return;
      }

      // A matching file whose licenses were all dropped during conversion stays at
      // LicenseFileError.
      if ( _wrapper.GetAllProductLicenseElements().Count > 0 )
        State = LicenseInfoState.Valid;
    }

    public List<ILICXmlProductLicense> GetLicenses()
    {
      return _wrapper.GetAllProductLicenseElements();
    }

    public List<ILICXmlProductLicense> GetLicenses( LicenseType licenseType )
    {
      return _wrapper.ProductLicenseElements( licenseType );
    }

    public string GetLicensePackageStateDescription( byte[] fileBytes, string fileName )
    {
      // Check parses from a path, so the bytes go to a temp file, which is always deleted
      // afterwards.
      var tempFile = Path.GetTempFileName();
      try
      {
        File.WriteAllBytes( tempFile, fileBytes );
        var currentFile = GetCurrentLicenseFilePath();
        // With no current file the target is empty; File.Exists returns false for it, so the
        // in-use check is skipped.
        var target = string.IsNullOrEmpty( currentFile ) ? string.Empty : Path.Combine( Path.GetDirectoryName( currentFile ), fileName );
        var result = Check( tempFile, target );
        return result.State == LicenseFileInfoResult.States.Valid ? ResX.Ids_LicensePackageValid : result.ErrorMessage.ToString();
      }
      finally
      {
        File.Delete( tempFile );
      }
    }

    public void Reset()
    {
      var path = GetCurrentLicenseFilePath();
      try
      {
        if ( File.Exists( path ) )
          File.Delete( path );
      }
      catch ( Exception e )
      {
        throw new LicenseInfoDeleteLicenseFileException( ResX.Ids_CantDeleteFile( path, e.Message ), e );
      }

      // Reloading with an empty path fails the parse, leaving State at LicenseFileError with no
      // licenses. If the delete throws, Init is not reached and the state is unchanged.
      Init( string.Empty );
    }

    public LicenseFileInfoResult IsValid( string pathToLicenseFiles, string fileName, string fileContent )
    {
      // pathToLicenseFiles is the package that gets parsed; the target is fileName in that file's
      // directory.
      return Check( pathToLicenseFiles, Path.Combine( Path.GetDirectoryName( pathToLicenseFiles ), fileName ) );
    }

    private LicenseFileInfoResult Check( string pathToPackage, string target )
    {
      // The checks run in order and the first failure is returned, so an unreadable package is
      // never checked for hardware.
      if ( !TryParse( pathToPackage, out var package, out var reason ) )
        return LicenseFileInfoResult.CreateInvalid( ResX.Ids_LicensePackageUnreadableObj( reason ) );

      if ( !IsForThisHardware( package ) )
        return LicenseFileInfoResult.CreateInvalid( ResX.Ids_LicensePackageInvalidHardwareIdObj( package.ComputerIdentifier ) );

      if ( File.Exists( target ) && !CanWrite( target ) )
        return LicenseFileInfoResult.CreateAlreadyInUse( ResX.Ids_LicenseFileAlreadyInUseObj( target ) );

      return LicenseFileInfoResult.CreateValid();
    }

    private bool TryParse( string path, out LICXmlLicensePackage package, out string reason )
    {
      package = null;
      reason = string.Empty;
      try
      {
        if ( string.IsNullOrEmpty( path ) || !File.Exists( path ) )
        {
          reason = $"'{path}' does not exist";
          return false;
        }
        package = _parser.Parse( path );
        return true;
      }
      catch ( Exception e )
      {
        reason = e.Message;
        return false;
      }
    }

    private bool IsForThisHardware( LICXmlLicensePackage package )
    {
      // A null identifier is checked as an empty string.
      return _hardwareId.Check( package.ComputerIdentifier ?? string.Empty ) == HardwareIdCheckResult.Valid;
    }

    private static bool CanWrite( string path )
    {
      try
      {
        // Opening for exclusive write fails while another handle is open, and the content is not
        // altered. A read-only file also fails and is reported as in use. Other exceptions
        // propagate.
        using ( File.Open( path, FileMode.Open, FileAccess.Write, FileShare.None ) )
          return true;
      }
      catch ( IOException )
      {
        return false;
      }
      catch ( UnauthorizedAccessException )
      {
        return false;
      }
    }

    public string GetCurrentLicenseFilePath()
    {
      return _wrapper.FilePath;
    }

    public ATLicensePackage GetInstalledLicensePackage()
    {
      return LICConverts.ToLicensePackage( _wrapper );
    }

    public ATSoftwareAssuranceInfo GetSoftwareAssuranceDate()
    {
      return new ATSoftwareAssuranceInfo( _wrapper.GetAssuranceExpirationDate(), _wrapper.GetAssuranceEdition() );
    }

    public ATLicensePackageInfo GetLicensePackageInformations()
    {
      return new ATLicensePackageInfo( _wrapper.LicenseNumber, _wrapper.Version, _wrapper.SystemID, _wrapper.ComputerIdentifier, _wrapper.Email,
                                       _wrapper.CustomerDataName, _wrapper.CustomerDataStreetAndHouseNo, _wrapper.CustomerDataZIPCode,
                                       _wrapper.CustomerDataCity, _wrapper.CustomerDataCountry );
    }
  }
}
