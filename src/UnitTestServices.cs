using System;
using System.Diagnostics;
using System.Linq;

namespace CALBEREL.Atlas.License
{
    static class UnitTestServices
    {
        public static bool IsInvokedInUnitTest
        {
            get
            {
                var inUnitTest = false;
                try
                {
                    // Only this runner's process name counts, so other test runners report false.
                    // Any exception here also yields false.
                    inUnitTest = Process.GetCurrentProcess().ProcessName.Contains("JetBrains.ReSharper.TaskRunner");
                }
                catch (Exception)
                {
                    //in medium trust it is not working
                }
                return inUnitTest;
            }
        }

    }
}
