/*
 * Writes the license contingent switch into the general settings in the background, using the
 * settings manager singleton instead of a loader lookup.
 */
using System;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal class ProxyGeneralSettingsManager : ProxyBase<IATGeneralSettingsManager>
    {
        /// <summary>
        /// Empty ids are enough because the overridden GetManager never uses them; no module state
        /// check is made before queuing.
        /// </summary>
        public ProxyGeneralSettingsManager()
            : base(string.Empty, string.Empty)
        {}

        protected override IATGeneralSettingsManager GetManager()
        {
            return ATGeneralSettingsManager.Instance;
        }

        public void WriteEnableContingentStateToDbAsync(bool isContingentEnabled)
        {
            ExecuteAsync(isContingentEnabled);
        }

        protected override void ExecuteProc(object data)
        {
            // Unboxes the flag queued by WriteEnableContingentStateToDbAsync.
            bool isContingentEnabled = (bool) data;

            Exception enableContingentEx;
            bool succeeded = TryExecuteManagerAction(manager =>
                                                      {
                                                          // Read-modify-write: only LicenseContingentsEnabled
                                                          // changes, and every other setting is written back
                                                          // as read.
                                                          ATGeneralSettingsSerial settings = manager.GetSettings(false);
                                                          settings.LicenseContingentsEnabled = isContingentEnabled;
                                                          manager.SetSettings(settings, false);
                                                      },
                                                out enableContingentEx);
            if (!succeeded)
                LicenseLogService.InstanceEx.ERROR(enableContingentEx);
        }
    }
}
