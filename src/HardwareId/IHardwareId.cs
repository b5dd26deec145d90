namespace CALBEREL.Atlas.License.HardwareId
{
  /// <summary>
  /// Check result for hardware id validity
  /// </summary>
  internal enum HardwareIdCheckResult
  {
    /// <summary>
    /// Only Valid is pinned to 0, so the others are 1 and 2. A default-initialised value reads as
    /// Valid.
    /// </summary>
    Valid = 0,
    NetworkAdapterMissing,
    InvalidHardwareId
  }

  /// <summary>
  /// Helper class for check process of hardware Id
  /// </summary>
  internal interface IHardwareId
  {
    /// <summary>
    /// Gets the hardware id based on network adapter infos
    /// </summary>
    /// <returns>Id of network adapter or '[MissingAdapter]' if missing</returns>
    string GetId();

    /// <summary>
    /// Check hardware id for validity
    /// </summary>
    /// <param name="toCheck">Hardware id to check</param>
    /// <returns>Check result</returns>
    HardwareIdCheckResult Check( string toCheck );
  }
}
