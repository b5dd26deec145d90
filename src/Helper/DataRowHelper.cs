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
                object result = row[columnName];
                return int.Parse(result.ToString());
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
                object result = row[columnName];
                return bool.Parse(result.ToString());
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
                object result = row[columnName];
                return ATGuid.Parse(result.ToString());
            }
            catch
            {
                return ATGuid.EmptyGuid();
            }
        }
    }
}
