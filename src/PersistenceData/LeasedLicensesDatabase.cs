/*
 * Persists the leased-license data set in one SQL Server table on the "Main" connection, through a
 * single shared instance. Reading, saving and the existence check each take the same lock, open a
 * fresh connection, start data access and dispose both when done. Reading fills a DataSet with a
 * SELECT of all rows. Saving drops the table, recreates it from the column definitions, marks
 * every unchanged row as modified and writes the first table back through a command-builder
 * adapter. Table existence is probed by running a count query and treating any failure as absence.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Data;
using System.Data.SqlClient;

using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Data.MSSQL;

namespace CALBEREL.Atlas.License.PersistenceData
{
    /// <summary>
    /// Has only a private constructor, so the static instance is the single object, and its lock
    /// guards every table access made through it.
    /// </summary>
    internal class LeasedLicensesDatabase
    {
        #region Instance
        public static LeasedLicensesDatabase Instance
        {
            get
            {
                return m_instance;
            }
        }
        #endregion

        /// <summary>
        /// Shared by reading, saving and existence checks so they never overlap; as a monitor lock
        /// it only orders callers inside this process, not other database clients.
        /// </summary>
        private object m_datatableLock = new object();
        #region Constructor
        private LeasedLicensesDatabase()
        {
        }
        #endregion

        #region internal functions

        /// <summary>
        /// Returns what the select adapter fills: when the table exists, one table holding every
        /// row of LeasedLicences. Failures are logged and rethrown with their original stack.
        /// </summary>
        internal DataSet ReadLicenseDatas()
        {

            LicenseLogService.LOG_DEBUG("LeadLicensesDatabase.ReadLicenseDatas", "Start: Datenbank-Tabelle '{0}'", "LeasedLicences");
            DataSet resultLicensedDataSet = new DataSet();

            try
            {
                lock (m_datatableLock)
                {
                    // Each call opens its own connection inside the lock, and the using below
                    // disposes its SqlConnection when the block ends.
                    ATDataConnection connection = OpenNewConnection();
                    using (SqlConnection conn = connection.SqlConnection)
                    {
                        using (ATDataTransaction transaction = connection.StartDataAccess(true))
                        {
                            using (SqlDataAdapter selectLicensesAdapter = CreateSqlDataAdapter(conn))
                            {
                                selectLicensesAdapter.Fill(resultLicensedDataSet);
                            }
                        }
                    }
                }
                LicenseLogService.LOG_DEBUG("LeadLicensesDatabase.ReadLicenseDatas", "Ende.");
            }
            catch (Exception e)
            {
                LicenseLogService.LOG_ERROR("LeadLicensesDatabase.ReadLicenseDatas", "ids_EmptyResource", e.Message + e.StackTrace);
                throw;
            }

            return resultLicensedDataSet;
        }

        /// <summary>
        /// Replaces the stored table with the rows of the first table of a_dataSet; a null set
        /// throws ArgumentNullException before any database work.
        /// </summary>
        internal void SaveLicenseDatas(DataSet a_dataSet)
        {
            if (a_dataSet == null)
            {
                throw new ArgumentNullException("a_dataSet");
            }

            LicenseLogService.LOG_DEBUG("LeadLicensesDatabase.SaveLicenseDatas", "Start: Datenbank-Tabelle '{0}'", "LeasedLicences");

            try
            {
                lock (m_datatableLock)
                {
                    ATDataConnection connection = OpenNewConnection();
                    using (SqlConnection conn = connection.SqlConnection)
                    {
                        using (ATDataTransaction transaction = connection.StartDataAccess(true))
                        {
                            // Order matters: the drop leaves no table, so the following check
                            // creates it fresh before rows are written. If the drop fails, an
                            // existing table is kept and reused.
                            DeleteOldTableIfExists(conn);
                            CreateNewTableIfNotExists(conn);
                            // Update skips rows in the Unchanged state, so rows loaded unchanged
                            // by ReadLicenseDatas are marked here so that they are written too.
                            SetModifyStateToModified(a_dataSet);
                            SaveToDatabase(conn, a_dataSet);
                        }
                    }
                }
                LicenseLogService.LOG_DEBUG("LeadLicensesDatabase.SaveLicenseDatas", "Ende");
            }
            catch (Exception e)
            {
                LicenseLogService.LOG_DEBUG("LeadLicensesDatabase.SaveLicenseDatas", "ids_EmptyResource", e.Message + e.StackTrace);
                throw;
            }
        }
        /// <summary>
        /// Reports whether the LeasedLicences table can be queried on the Main connection, under
        /// the same lock as reads and saves.
        /// </summary>
        internal bool ExistLicenseDatas()
        {
            bool exist;
            lock (m_datatableLock)
            {
                ATDataConnection connection = OpenNewConnection();
                using (SqlConnection conn = connection.SqlConnection)
                {
                    using (ATDataTransaction transaction = connection.StartDataAccess(true))
                    {
                        exist = ExistsTable(conn);
                    }
                }
            }
            return exist;
        }
        #endregion internal functions

        #region private functions

        private void DeleteOldTableIfExists(SqlConnection a_Connection)
        {

            //try to delete old Table
            try
            {
                using (SqlCommand cmdDeleteTable = new SqlCommand(SQL_DELETETABLE, a_Connection))
                {
                    // DROP TABLE fails when the table is missing; the empty catch swallows that
                    // and any other error, so saving carries on.
                    cmdDeleteTable.ExecuteNonQuery(); //throw exception if it doesn't exist
                }
            }
            catch
            {/*table not deleted - MAybe don't exits*/}
        }

        private void CreateNewTableIfNotExists(SqlConnection a_Connection)
        {
            if (!ExistsTable(a_Connection))
            {
                // Builds the table from the column infos that LICDefines supplies for leased
                // licenses.
                ATMSSQLDataServices.CreateDatabaseTable(a_Connection, "LeasedLicences", LICDefines.TableLeasedLicenses.CreateTableColumnInfos().ToArray());
            }
        }

        private void SetModifyStateToModified(DataSet a_dataSetToSave)
        {
            try
            {
                foreach (DataTable table in a_dataSetToSave.Tables)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.RowState == DataRowState.Unchanged)
                        {
                            row.SetModified();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors while marking rows are logged and swallowed, so SaveToDatabase still runs
                // with whatever rows were marked before the error.
                LicenseLogService.LOG_DEBUG("LeasedLicensesDatabase.SetModifyStateToModified", "ids_EmptyResource", e.Message + e.StackTrace);
            }
        }

        private ATDataConnection OpenNewConnection()
        {
            ATDataConnection connection = ATDataServices.GetDBConnection("Main");
            // The adapters and commands here need a SqlConnection, so any other connection type is
            // refused with ATLicenseException.
            if (!connection.IsSqlConnection)
            {
                throw new ATLicenseException(ResX.Ids_ATDataDBAccessExceptionObj("Open LeasedLicenses Table"));
            }
            return connection;
        }

        private bool ExistsTable(SqlConnection a_Connection)
        {
            bool exist;
            try
            {
                using (SqlCommand cmdCount = new SqlCommand(SQL_COUNT, a_Connection))
                {
                    // Any exception, whether from a missing table or not, makes the result false.
                    cmdCount.ExecuteNonQuery(); //throw exception if it doesn't exist
                }
                exist = true;
            }
            catch
            {
                exist = false;
            }
            return exist;
        }

        private void SaveToDatabase(SqlConnection a_Connection, DataSet a_dataSetToSave)
        {
            using (SqlDataAdapter licensesAdapter = CreateSqlDataAdapter(a_Connection))
            {
                // Only the first table is written; other tables in the set are ignored.
                licensesAdapter.Update(a_dataSetToSave.Tables[0]);
            }
        }

        #endregion private functions

        private SqlDataAdapter CreateSqlDataAdapter(SqlConnection a_connection)
        {
            SqlDataAdapter getLeasedLicensesAdapter = new SqlDataAdapter(SQL_SELECTALL, a_connection);
            // Constructing the builder attaches it to the adapter, which then derives insert,
            // update and delete commands from SQL_SELECTALL when Update runs. For update and
            // delete commands, the selected table needs a primary key or unique column.
            SqlCommandBuilder updateLeasedLicensesBuilder = new SqlCommandBuilder(getLeasedLicensesAdapter);
            return getLeasedLicensesAdapter;
        }

        private static readonly string SQL_COUNT = string.Format("SELECT COUNT(*) FROM {0}", "LeasedLicences");
        private static readonly string SQL_SELECTALL = string.Format("SELECT * FROM {0}", "LeasedLicences");
        private static readonly string SQL_DELETETABLE = string.Format("DROP TABLE {0}", "LeasedLicences");

        /// <summary>
        /// Created eagerly by the static initializer and returned by Instance.
        /// </summary>
        private static LeasedLicensesDatabase m_instance = new LeasedLicensesDatabase();
    }
}
