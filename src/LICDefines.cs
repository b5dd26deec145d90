using System;
using System.Collections.Generic;
using CALBEREL.Atlas.Data.MSSQL;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// Holds constant names for persisted classes, properties and the leased-license table; the
    /// private constructor keeps it from being instantiated.
    /// </summary>
    internal class LICDefines
    {
        private LICDefines()
        {
        }

        public class PersistentLicenseDatas
        {
            public const string ClassName = "calberelAtlasPersistentLicenseDatas";

            public const string PropertyNamePersistentLicenseDatas = "calberelAtlasPersistentLicenseDatas_PersistentLicenseDatas";
        }

        /// <summary>
        /// Defines for the license table. This table is only relevant for leased licenses and is located in
        /// the installation's data base.
        /// </summary>
        public static class TableLeasedLicenses
        {
            /// <summary>
            /// The literal is the table's name in the data base, spelled independently of this
            /// class's name.
            /// </summary>
            public const string TableName = "LeasedLicences";

            /// <summary>
            /// The licensed product's code
            /// </summary>
            public const string ColCode = "Code";

            /// <summary>
            /// The licensed product's edition
            /// </summary>
            public const string ColEdition = "Edition";

            /// <summary>
            /// The licensed product's version 
            /// </summary>
            public const string ColVersion = "Version";

            /// <summary>
            /// A flag, if the lease was taken on a migrated 3.4 installation. In this case, the
            /// value is <see cref="ATDbBoolean.True"/>, otherwise <see cref="ATDbBoolean.False"/>
            /// </summary>
            public const string ColDemo = "Demo";

            /// <summary>
            /// The computer id of the client, the lease was taken for
            /// </summary>
            public const string ColClientID = "ClientID";

            /// <summary>
            /// A flag, if the lease was taken for a user based product. In this case, the
            /// value is <see cref="ATDbBoolean.True"/>, otherwise <see cref="ATDbBoolean.False"/>
            /// </summary>
            public const string ColLicenseForUsers = "LicenseForUsers";

            /// <summary>
            /// The timepoint the lease was taken at
            /// </summary>
            public const string ColValid = "Valid";

            /// <summary>
            /// The lease's time span
            /// </summary>
            public const string ColLeaseTime = "LeaseTime";

            /// <summary>
            /// The expiration date of the licensed product or product package
            /// </summary>
            public const string ColExpirationDate = "ExpirationDate";

            /// <summary>
            /// The guid of the licensed product's owner
            /// </summary>
            public const string ColOwnerID = "OwnerID";

            /// <summary>
            /// Describes each column of the leased-license table with its SQL type; only the two
            /// DATETIME columns set the first flag. Column names come from the constants above, so
            /// renaming a constant changes the schema.
            /// </summary>
            internal static List<ATMSSQLColumnInfo> CreateTableColumnInfos()
            {
                List<ATMSSQLColumnInfo> tableColumnInfos = new List<ATMSSQLColumnInfo>();

                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColCode, "INT", false, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColEdition, "INT", false, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColVersion, "INT", false, false, false));
                // Demo and LicenseForUsers are BIT columns holding the ATDbBoolean values
                // described on their constants.
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColDemo, "BIT", false, false, false));
                // Client and owner ids are stored as text of up to 255 characters.
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColClientID, "NVARCHAR(255)", false, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColLicenseForUsers, "BIT", false, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColLeaseTime, "INT", false, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColValid, "DATETIME", true, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColExpirationDate, "DATETIME", true, false, false));
                tableColumnInfos.Add(new ATMSSQLColumnInfo(ColOwnerID, "NVARCHAR(255)", false, false, false));

                return tableColumnInfos;
            }
        }

        public class LicenseRightsCollector
        {
            public const string ClassName = "calberelAtlasLicenseRightsCollector";

            /// <summary>
            /// Derived names are ClassName, an underscore and a suffix, for example
            /// calberelAtlasLicenseRightsCollector_inheritanceAllowed.
            /// </summary>
            public const string PropertyNameInheritanceAllowed = ClassName + "_inheritanceAllowed";

            public const string PropertyNameProductRightGuidList = ClassName + "_productRightGuidList";

            public const string RDN = "LicenseRightsCollector";

            /// <summary>
            /// Private constructors here and in LicenseRightCheckObject leave only the constants
            /// usable.
            /// </summary>
            private LicenseRightsCollector()
            {
            }
        }

        public class LicenseRightCheckObject
        {
            public const string ClassName = "calberelAtlasLicenseRightCheckObject";

            private LicenseRightCheckObject()
            {
            }
        }
    }
}
