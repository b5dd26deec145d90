using System.Data;

namespace CALBEREL.Atlas.License.Helper
{
    public static class DataRowHelper
    {
        /// <summary>
        /// Get value from columnName as int.
        /// </summary>
        internal static int GetColumnAsInt(this DataRow row, string columnName)
        {
            try
            {
                return int.Parse(row[columnName].ToString());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get value from columnName as bool.
        /// </summary>
        internal static bool GetColumnAsBool(this DataRow row, string columnName)
        {
            try
            {
                return bool.Parse(row[columnName].ToString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets value from columnName as ATGuid.
        /// </summary>
        internal static ATGuid GetColumnAsATGuid(this DataRow row, string columnName)
        {
            try
            {
                return ATGuid.Parse(row[columnName].ToString());
            }
            catch
            {
                return ATGuid.EmptyGuid();
            }
        }
    }
}
