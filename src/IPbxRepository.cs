namespace CALBEREL.Atlas.License
{
  using System.Text;

  /// <summary>
  /// Provides infos about telephony lines
  /// </summary>
  internal interface IPbxRepository
  {
    /// <summary>
    /// Gets the details of a line
    /// </summary>
    /// <param name="lineId">Id of the line</param>
    StringBuilder GetLineDetails( string lineId );

    /// <summary>
    /// Gets the users of a line
    /// </summary>
    /// <param name="lineId">Id of the line</param>
    string GetLineUsers( string lineId );
  }
}
