/*
 * Carries the outcome of a file delete or rename. The constructor is private, so instances come
 * only from the two factories: a failure holds the message passed in, and a success leaves
 * ErrorMessage null.
 */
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
            return new FileModificationResult { ErrorMessage = errorMessage, Failed = true };
        }

        public static FileModificationResult CreateSucceeded()
        {
            return new FileModificationResult { Failed = false };
        }
    }
}
