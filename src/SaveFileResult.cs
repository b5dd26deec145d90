/*
 * Carries the outcome of SaveFile. On success it holds the target path and the temporary file path
 * that RenameFile later moves onto it. On failure it holds the message, with both paths left empty
 * as set by the private constructor.
 */
using System;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.License
{
    public class SaveFileResult
    {
        public string PathToFile { get; private set; }

        public string PathToTempFile { get; private set; }

        public ATResourceString ErrorMessage { get; private set; }

        public Boolean Failed { get; private set; }

        private SaveFileResult()
        {
            PathToFile = string.Empty;
            PathToTempFile = string.Empty;
        }

        public static SaveFileResult CreateFailed(ATResourceString errorMessage)
        {
            return new SaveFileResult { ErrorMessage = errorMessage, Failed = true };
        }

        public static SaveFileResult CreateSucceeded(string pathToFile, string pathToTempFile)
        {
           return new SaveFileResult {PathToFile = pathToFile, PathToTempFile = pathToTempFile, Failed = false};
        }
    }
}
