using System;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.License
{
    public class FileModificationResult
    {
        public ATResourceString ErrorMessage { get; private set; }

        public Boolean Failed { get; private set; }

        private FileModificationResult()
        {
            ErrorMessage = null;
        }

        public static FileModificationResult CreateFailed(ATResourceString errorMessage)
        {
            var result = new FileModificationResult { ErrorMessage = errorMessage, Failed = true };

            return result;
        }

        public static FileModificationResult CreateSucceeded()
        {
            var result = new FileModificationResult { Failed = false };

            return result;
        }
    }
}
