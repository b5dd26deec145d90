namespace CALBEREL.Atlas.License.HardwareId
{
  /// <summary>
  /// Provides Infos about network adapter
  /// </summary>
  internal interface IHardwareIdReader
  {
    /// <summary>
    /// returns string representation of first MAC-Address that was found. 
    /// </summary>
    /// <returns></returns>
    string GetMacAddress();


    /// <summary>
    /// Gets hidden guid from license path
    /// </summary>
    /// <returns>Hidden guid from license path or empty string if path not found</returns>
    /// <exception cref="InvalidOperationException">Thrown when regkey was not found</exception>
    string GetHiddenGuid();


    /// <summary>
    /// Checks if a network adapter exists
    /// </summary>
    /// <returns>True if network adapter exists</returns>
    bool ExistsNetworkAdapter();
  }
}
