// Stand-in for the Atlas server's base library (CALBEREL.Atlas): the exceptions the licence server throws and catches.
using System;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    [Serializable]
    public class ATException : Exception
    {
        public ATException(string message)
            : base(message)
        {
        }

        public ATException(ATResourceString message)
            : base(message == null ? null : message.ToString())
        {
        }

        protected ATException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class ATLicenseException : ATException
    {
        public ATLicenseException(ATResourceString message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class ATHardwareIdException : ATException
    {
        public ATHardwareIdException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
