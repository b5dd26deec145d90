// Stand-in for the Atlas host server's database access (CALBEREL.Atlas.Data, CALBEREL.Atlas.Data.MSSQL): no SQL server here, so no connection is handed out.
using System;
using System.Data.SqlClient;
using System.Linq;

namespace CALBEREL.Atlas.Data
{
    public class ATDataTransaction : IDisposable
    {
        public ATDataTransaction(ATDataConnection connection, bool flag)
        {
            Connection = connection;
        }

        public ATDataConnection Connection { get; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class ATDataConnection
    {
        public ATDataConnection(string name, SqlConnection sqlConnection)
        {
            Name = name;
            SqlConnection = sqlConnection;
        }

        public string Name { get; }

        public SqlConnection SqlConnection { get; }

        public bool IsSqlConnection
        {
            get { return SqlConnection != null; }
        }

        public ATDataTransaction StartDataAccess(bool flag)
        {
            return new ATDataTransaction(this, flag);
        }
    }

    public static class ATDataServices
    {
        public static ATDataConnection GetDBConnection(string name)
        {
            return new ATDataConnection(name, null);
        }
    }
}

namespace CALBEREL.Atlas.Data.MSSQL
{
    public class ATMSSQLColumnInfo
    {
        public ATMSSQLColumnInfo(string name, string sqlType, bool allowNull, bool isPrimaryKey, bool isIdentity)
        {
            Name = name;
            SqlType = sqlType;
            AllowNull = allowNull;
            IsPrimaryKey = isPrimaryKey;
            IsIdentity = isIdentity;
        }

        public string Name { get; }

        public string SqlType { get; }

        public bool AllowNull { get; }

        public bool IsPrimaryKey { get; }

        public bool IsIdentity { get; }
    }

    public static class ATMSSQLDataServices
    {
        public static void CreateDatabaseTable(SqlConnection connection, string tableName, ATMSSQLColumnInfo[] columns)
        {
            if (connection == null)
            {
                return;
            }

            string columnList = string.Join(", ", columns.Select(column =>
                string.Format("[{0}] {1}{2} {3}{4}",
                              column.Name,
                              column.SqlType,
                              column.IsIdentity ? " IDENTITY" : string.Empty,
                              column.AllowNull ? "NULL" : "NOT NULL",
                              column.IsPrimaryKey ? " PRIMARY KEY" : string.Empty)));

            using (SqlCommand command = new SqlCommand(string.Format("CREATE TABLE [{0}] ({1})", tableName, columnList), connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
