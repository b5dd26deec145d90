/*
 * Picks the culture to use for license messages and falls back to "en-us" whenever no user
 * language manager is reachable. Under unit tests it returns "en-us" at once. Otherwise it asks
 * the loader for the user language manager and uses that user's current culture. A failed lookup
 * is logged and does not throw. The CultureInfo it is called on is never read.
 */
using System;
using System.Globalization;

using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User.Language;

namespace CALBEREL.Atlas.License
{
    internal static class ExtensionsForCultureInfo
    {
        public static CultureInfo GetCultureByUserLanguageManager(this CultureInfo cultureInfo)
        {
            // Starts as null, so a throwing lookup leaves it null and the fallback below applies.
            IATUserLanguageManager userLanguageManager = null;
            try
            {
                if (UnitTestServices.IsInvokedInUnitTest)
                {
                    return new CultureInfo("en-us");
                }

                // The "as" cast leaves null when the loader returns nothing or an object of
                // another type, and that case also ends in the "en-us" fallback.
                userLanguageManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager) as IATUserLanguageManager;
            }
            catch (Exception e)
            {
                LicenseLogService.InstanceEx.LOG_ERROR("ATLicenseServer - ExtensionsForCultureInfo", e);
            }

            if (userLanguageManager != null)
            {
                return userLanguageManager.GetCurrentUserCultureInfo();
            }

            return new CultureInfo("en-us");
        }
    }
}
