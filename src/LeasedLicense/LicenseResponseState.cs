namespace CALBEREL.Atlas.License.LeasedLicense
{
  /// <summary>
  /// Type of respone to check failure comments
  /// </summary>
  internal enum LicenseResponseState
  {
    /// <summary>
    /// Values are implicitly 0, 1 and 2, so a default-initialised value reads as
    /// LicenseLeasedForUser.
    /// </summary>
    LicenseLeasedForUser,       //License was leased for a user or single license
    NoMoreAvailableLicense,     //License was leased through the provided license, but no more are available
    LicenseExpired,             //The provided license has expired and no license were leased through this
  }
}
