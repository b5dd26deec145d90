/*
 * Builds display text for a PBX line from the telephony configuration and the line-usage service.
 * GetLineDetails queries the lines matching an id and appends each line's name/address text
 * followed by its PBX name. GetLineUsers sets a usage watch on the line, reads the current usage
 * and formats the user names.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.License.BranchLicenses;
using CALBEREL.Atlas.Telephony.Config;


namespace CALBEREL.Atlas.License
{
    internal class PbxRepository : IPbxRepository
    {
        public System.Text.StringBuilder GetLineDetails(string lineId)
        {
            var configMgr = new ATTConfigManager(true);
            var result = configMgr.PBXLineManager.Query(ATTPBXLineQueryParam.conditionLineID, lineId);
            // Returns null, not an empty builder, when no line matches.
            if (result == null || result.Count == 0)
                return null;

            var details = new System.Text.StringBuilder();
            // Several matching lines are appended one after another, with no separator between
            // them.
            result.Cast<ATTPBXLineObjectSerial>()
                  .ToList()
                  .ForEach(lineObj =>
                                  {
                                      details.Append(GetLineNameAndAddress(lineObj));
                                      details.AppendFormat("{0}", GetPBXName(configMgr, lineObj));
                                  });
            return details;
        }

        /// <summary>
        /// For example, Name "Sales" with LineAddress "201" gives "Sales (201) - ". If both are
        /// "201" the result is "201 - ", and if both are empty the result is empty.
        /// </summary>
        private string GetLineNameAndAddress(ATTPBXLineObjectSerial a_lineObject)
        {
            if (string.IsNullOrEmpty(a_lineObject.Name) && string.IsNullOrEmpty(a_lineObject.LineAddress))
                return string.Empty;

            if (string.IsNullOrEmpty(a_lineObject.Name) && !string.IsNullOrEmpty(a_lineObject.LineAddress))
                return string.Format("{0} - ", a_lineObject.LineAddress);

            if (!string.IsNullOrEmpty(a_lineObject.Name) && string.IsNullOrEmpty(a_lineObject.LineAddress))
                return string.Format("{0} - ", a_lineObject.Name);

            if (a_lineObject.Name == a_lineObject.LineAddress)
                return string.Format("{0} - ", a_lineObject.Name);

            return string.Format("{0} ({1}) - ", a_lineObject.Name, a_lineObject.LineAddress);
        }

        /// <summary>
        /// Returns the name of the first PBX that matches the line's PBX id, or an empty string
        /// when none matches.
        /// </summary>
        private string GetPBXName(ATTConfigManager a_cnfMng, ATTPBXLineObjectSerial a_lineObj)
        {
            var pbxs = a_cnfMng.PBXManager.Query(ATTPBXQueryParam.PBXID, a_lineObj.PBXGuid.ToString());
            return pbxs.Count > 0
                    ? pbxs.Cast<ATTPBXObjectSerial>().ToList().First().Name
                    : string.Empty;
        }

        /// <summary>
        /// Any exception thrown in these steps yields an empty string.
        /// </summary>
        public string GetLineUsers(string lineId)
        {
            try
            {
                ATGuid lineGuid = new ATGuid(lineId);
                ATTAdmin admin = new ATTAdmin(ATObjectFactory.Instance.ServerObjects);
                ATGuidCollection col = new ATGuidCollection();
                col.Add(lineGuid);
                // Existing watches are cleared before a permanent usage watch is created for this
                // one line, ahead of the usage read.
                admin.ClearObjectWatch();
                admin.CreateObjectWatch(col, ATTAdminObject.PBXLineUsage, ATTAdminObjectWatch.PermanentOverStop, ATTAdminObjectWatch.None);
                var usagedetails = admin.GetPBXLineUsage(lineGuid);

                if (usagedetails == null)
                    return string.Empty;

                if (!usagedetails.Any())
                    return string.Empty;

                var users = new System.Text.StringBuilder();
                bool first = true;
                // Users with empty names are skipped. For example, users "A", "" and "B" give "
                // (A, B)", and the closing parenthesis is added only if some name was written.
                usagedetails.ToList()
                            .ForEach(usage =>
                                         {
                                             if (string.IsNullOrEmpty(usage.UserName))
                                                 return;
                                             users.Append(first ? " (" : ", ");
                                             users.AppendFormat("{0}", usage.UserName);
                                             first = false;
                                         });
                if (users.Length > 0)
                    users.Append(")");
                return users.ToString();
            }
            catch (Exception)
            {}
            return string.Empty;
        }
    }
}
