/*
 * Exception type for branch license errors, with the usual four exception constructors; the
 * SerializationInfo constructor together with the Serializable attribute lets instances be
 * serialized and restored.
 */
using System;
using System.Runtime.Serialization;


namespace CALBEREL.Atlas.License.BranchLicenses
{
    [Serializable]
    internal class BranchLicenseException : Exception
    {
        public BranchLicenseException()
        {
        }

        public BranchLicenseException(string message) : base(message)
        {
        }

        public BranchLicenseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public BranchLicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
