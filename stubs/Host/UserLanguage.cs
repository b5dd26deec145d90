// Stand-in for the Atlas host server's user language manager (CALBEREL.Atlas.User.Language): the culture the host sets.
using System.Globalization;

namespace CALBEREL.Atlas.User.Language
{
    public interface IATUserLanguageManager
    {
        CultureInfo GetCurrentUserCultureInfo();
    }

    public class ATUserLanguageManager : IATUserLanguageManager
    {
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        public CultureInfo GetCurrentUserCultureInfo()
        {
            return Culture;
        }
    }
}
