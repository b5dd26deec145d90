/*
 * Clears the license data stored in a directory object that has a fixed id. Delete reads the
 * object, blanks its LicenseDatas member and writes it back, swallowing exceptions from those
 * steps.
 */
using System;
using CALBEREL.Atlas.Directory;


namespace CALBEREL.Atlas.License
{
    [ATDirectoryClass(new string[] {"calberelAtlasPersistentLicenseDatas"})]
    internal class OldPersistentLicenseDatas: ATDirectoryClass
    {
        // Mapped to the directory attribute named here; it starts as an empty string.
        [ATDirectoryClassMember("calberelAtlasPersistentLicenseDatas_PersistentLicenseDatas", -1)]
        private string m_licenseDatas = "";

        internal OldPersistentLicenseDatas() : base(new ATGuid("00000000-0000-0000-0000-000000000262")){}

        public string LicenseDatas
        {
            get { return m_licenseDatas; }
            set { m_licenseDatas = value; }
        }

        public static void Delete()
        {
            var licenseDatas = new OldPersistentLicenseDatas();
            try
            {
                licenseDatas.Read(new ATGuid("00000000-0000-0000-0000-000000000262"));
                licenseDatas.LicenseDatas = String.Empty;
                // Modify is called with false after the data is blanked; any exception from Read
                // or Modify is caught and ignored.
                licenseDatas.Modify(false);
            }

            catch
            {
            }
        }
    }
}
