// Stand-in for the Atlas product catalog (CALBEREL.Atlas): product codes, their names, branch products, editions and features.
using System.Collections.Generic;

namespace CALBEREL.Atlas
{
    public class ATProductCode
    {
        public const int AppLogin = 46;

        private const int UnknownCode = -1;

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 0, "XPhone Connect" },
            { 9, "XPhone Connect Server" },
            { 10, "Enterprise Server" },
            { 21, "TAPI Line" },
            { 26, "Fax" },
            { 27, "Voicemail" },
            { 35, "TAPI Line Plus" },
            { 41, "Software Assurance" },
            { 44, "Office Plus Pack" },
            { 45, "AppLink" },
            { 46, "AppLogin" },
            { 47, "AppLink Plus" },
            { 48, "TeamDesk" }
        };

        private static readonly int[] BranchCodes = { 0, 44, 26, 27 };

        public enum AppLinkEditions
        {
            Inside = 2,
            Plus = 3
        }

        private ATProductCode(int code, string name)
        {
            Code = code;
            Name = name;
        }

        public int Code { get; }

        public string Name { get; }

        public static ATProductCode Parse(int code)
        {
            string name;
            if (Names.TryGetValue(code, out name))
            {
                return new ATProductCode(code, name);
            }

            return new ATProductCode(UnknownCode, string.Empty);
        }

        public static string GetName(int code)
        {
            return Parse(code).Name;
        }

        public static string GetFormatName(int code, int version, int edition)
        {
            return Parse(code).Name;
        }

        public static bool IsBranch(int code)
        {
            return System.Array.IndexOf(BranchCodes, code) >= 0;
        }

        public static bool IsLeased(int code)
        {
            return !IsBranch(code);
        }

        public static List<int> GetBranchCodes()
        {
            return new List<int>(BranchCodes);
        }
    }

    public enum ProductCode
    {
        Server = 9,
        SoftwareAssurance = 41
    }

    public enum ServerEdition
    {
        Single = 1
    }

    public enum Product
    {
        Unknown = -1,
        XPhoneFoundation = 0,
        XPhoneFoundationFeaturePack = 44,
        EnterpriseServer = 10,
        Fax = 26,
        VoiceMail = 27,
        TeamDesk = 48
    }

    public enum ATProductEdition
    {
        ApplicationLogin = 1
    }

    public enum ATFeature
    {
        Core,
        DESC,
        UMTS,
        CTI,
        Database,
        DomainAdapterLDAP,
        MassClearing,
        Analytics,
        Forwarding,
        LDAPMembership,
        Picklock,
        MobileVoIP,
        XPhoneCMT,
        AutomaticConfiguration,
        Manual,
        Master,
        FAXSERVER,
        VOICEMAIL,
        DomainFederation,
        TeamDesk
    }
}
