// Stand-in for the Atlas host server's configuration (CALBEREL.Atlas.Config): federation switch and installed features, set by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Config
{
    public enum ATInstallationFeatures
    {
        MinimalAssembler,
        XPhoneActiveDirectoryAuthorization
    }

    public static class ATConfigFile
    {
        public static bool IsFederationActivated { get; set; }
    }

    public static class ATInstallation
    {
        public static ISet<ATInstallationFeatures> Features { get; set; } =
            new HashSet<ATInstallationFeatures>(Enum.GetValues(typeof(ATInstallationFeatures)).Cast<ATInstallationFeatures>());

        public static bool HasFeature(ATInstallationFeatures feature)
        {
            return Features.Contains(feature);
        }
    }
}
