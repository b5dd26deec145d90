using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.License.LicenseInfo
{
    /// <summary>
    /// Result of license validation.
    /// </summary>
    public class LicenseFileInfoResult
    {
        #region Types
        public enum States
        {
            /// <summary>
            /// Indicates an invalid license.
            /// </summary>
            Invalid = 0,
            /// <summary>
            /// Indicates a valid license.
            /// </summary>
            Valid = 1,
            /// <summary>
            /// The corresponding license file is in use. For example, the license file was updated. The previous license file can't be changed/deleted anymore.
            /// </summary>
            FileAlreadyInUse = 2,
        }
        #endregion

        #region Properties
        /// <summary>
        /// Contains a text-representation about the validation status.
        /// </summary>
        public ATResourceString ErrorMessage
        {
            get;
            // Setters are private, so a result cannot change after a factory returns it.
            private set;
        }

        /// <summary>
        /// State of license file.
        /// </summary>
        public States State
        {
            get;
            private set;
        }
        #endregion
        /// <summary>
        /// Private so that results come only from the factories. State starts at 0, which is
        /// Invalid, until a factory sets it.
        /// </summary>
        private LicenseFileInfoResult()
        {
            this.ErrorMessage = null;
        }

        /// <summary>
        /// Creates a license validation result for valid license.
        /// </summary>
        public static LicenseFileInfoResult CreateValid()
        {
            // ErrorMessage stays null for valid results, so callers should check State before
            // reading it.
            return new LicenseFileInfoResult() { State = States.Valid };
        }

        /// <summary>
        /// Creates a license validation result for invalid license.
        /// </summary>
        /// <param name="errorMessage">Text-representation about the validation status.</param>
        public static LicenseFileInfoResult CreateInvalid(ATResourceString errorMessage)
        {
            // The message is stored as given; a null argument is not rejected.
            return new LicenseFileInfoResult() { State = States.Invalid, ErrorMessage = errorMessage };
        }

        /// <summary>
        /// Creates a license validation result wich indicates, that the corresponding license file is in use. For example, the license file was updated. 
        /// The previous license file can't be changed/deleted anymore.
        /// </summary>
        /// <param name="errorMessage">Text-representation about the validation status.</param>
        public static LicenseFileInfoResult CreateAlreadyInUse(ATResourceString errorMessage)
        {
            return new LicenseFileInfoResult() { State = States.FileAlreadyInUse, ErrorMessage = errorMessage };
        }
    }
}
