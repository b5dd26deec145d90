/*
 * Finds the license-file directory and the newest license XML in it, and writes license files in
 * two steps. The directory comes from the "path" attribute of a "license" element in a
 * configuration XML, and falls back to a "Licenses" folder under the application base. SaveFile
 * writes the content to a timestamped temporary file and returns both that path and the target
 * path. RenameFile then deletes any existing target and moves the temporary file onto it, so it
 * needs a successful SaveFile result. Lookups log and return an empty string on error, while the
 * file operations log and return result objects instead of throwing.
 */
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CALBEREL.Atlas.License
{
    using Directory = System.IO.Directory;
    public class LicenseFileServices
    {
        private const string LogSource = "ATLicenseServer - LicenseFileServices";

        /// <summary>
        /// Path of the configuration XML; when it is null or empty, no configured directory is read
        /// and the default directory is used.
        /// </summary>
        private readonly string _pathToAtlasXml;

        /// <summary>
        /// Reads the configuration path from the loader; the internal constructor accepts any other
        /// path.
        /// </summary>
        public LicenseFileServices() : this (ATLoaderServices.ConfigFilePath)
        {

        }

        internal LicenseFileServices(string pathToAtlasXml)
        {
            _pathToAtlasXml = pathToAtlasXml;
        }

        /// <summary>
        /// eg &lt;application directory&gt;\Licenses
        /// </summary>
        public string GetPathToLicenseFileDirectory()
        {
            // An empty string here has several causes: no configuration path, no license element,
            // no path attribute, an empty attribute value, or a load error. Each of them selects
            // the default directory.
            var pathToLicenseFileDirectory = GetDirectoryFromAtlasXmlFile();

            if (string.IsNullOrEmpty(pathToLicenseFileDirectory))
            {
                pathToLicenseFileDirectory = GetDefaultDirectory();
            }

            return pathToLicenseFileDirectory;
        }

        internal string GetDirectoryFromAtlasXmlFile()
        {
            try
            {
                if (string.IsNullOrEmpty(_pathToAtlasXml))
                {
                    return string.Empty;
                }

                // XElement.Load returns the root element, so "license" is found only as a direct
                // child of the root. Parse or IO errors are caught below, logged, and turned into
                // an empty string.
                var doc = XElement.Load(_pathToAtlasXml);
                var licenseSection = doc.Element("license");

                if (licenseSection == null)
                {
                    return string.Empty;
                }

                var path = licenseSection.Attribute("path");

                if (path == null)
                {
                    return string.Empty;
                }

                // The attribute value is returned as written. A relative value is not resolved
                // here, so the later Directory and File calls resolve it against the process's
                // current directory.
                return path.Value;
            }
            catch (Exception exc)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, LogSource, string.Format("Exception in GetDirectoryFromAtlasXmlFile pathToAtlasXml: '{0}' Exception: {1}", _pathToAtlasXml, exc));
            }

            return string.Empty;
        }

        private string GetDefaultDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Licenses");
        }

        public string GetPathToCurrentLicenseFile()
        {
            try
            {
                var pathToLicenseFileDirectory = GetPathToLicenseFileDirectory();

                // A missing directory is only logged and yields an empty string; unlike SaveFile,
                // this lookup does not create it.
                if (!Directory.Exists(pathToLicenseFileDirectory))
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, LogSource, string.Format("Path to Xml-License-file '{0}' does not exists", pathToLicenseFileDirectory));
                    return string.Empty;
                }

                var directory = new DirectoryInfo(pathToLicenseFileDirectory);

                if (!directory.GetFiles("*.xml").Any())
                {
                    LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ALERT, LogSource, string.Format("Path '{0}' does not contains a XML-file", pathToLicenseFileDirectory));
                    return string.Empty;
                }

                var files = directory.GetFiles("*.xml").ToList();
                // The most recently written XML file counts as current, whatever its name.
                // OrderByDescending is stable, so files with equal write times keep the order
                // GetFiles returned.
                var list = from file in files
                           orderby file.LastWriteTimeUtc descending
                           select file;
                // First has a file to return because the earlier check returned when the directory
                // held no XML file; any exception is caught below.
                var latestFile = list.First();

                LicenseLogService.InstanceEx.LOG_DEBUGHIGH(LogSource, string.Format("Path to Xml-License-file: '{0}'", latestFile.FullName));

                return latestFile.FullName;
            }
            catch (Exception exc)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, LogSource, string.Format("Path to Xml-License-file exception: '{0}'", exc));
            }

            return string.Empty;
        }

        public SaveFileResult SaveFile(string fileName, string fileContent)
        {
            // The directory is resolved before the try block so that the failure message can name
            // it.
            var pathToLicenseFileDirectory = GetPathToLicenseFileDirectory();

            try
            {
                // Steps run in order: create the directory, build and check the temporary path,
                // write the content, then build and check the target path. Nothing is written to
                // the target name until RenameFile runs.
                CreateLicenseFileDirectory(pathToLicenseFileDirectory);
                var pathToTempFile = GetPathToTempFile(pathToLicenseFileDirectory, fileName);
                CreateAndSaveFile(pathToTempFile, fileContent);
                var pathWithFileName = GetPathWithFileName(pathToLicenseFileDirectory, fileName);

                return SaveFileResult.CreateSucceeded(pathWithFileName, pathToTempFile);
            }
            catch (Exception exception)
            {
                LicenseLogService.LOG_ERROR("LICLicenseServer.AddLicensePackage", "ids_CantStoreLicensePackage", new object[] { fileName, pathToLicenseFileDirectory, exception });
                return SaveFileResult.CreateFailed(ResX.Ids_CantStoreLicensePackageObj(fileName, pathToLicenseFileDirectory, exception));
            }
        }

        private void CreateLicenseFileDirectory(string pathToLicenseFileDirectory)
        {
            if (!Directory.Exists(pathToLicenseFileDirectory))
            {
                Directory.CreateDirectory(pathToLicenseFileDirectory);
            }
        }

        private string GetPathToTempFile(string pathToLicenseFileDirectory, string origFileName)
        {
            // Drops the last four characters, assuming an extension such as ".xml", and always
            // appends ".xml". For example, "license.xml" becomes "license_MM_dd_yy_H_mm_ss.xml"
            // filled in with the local time. A name shorter than four characters throws, and
            // SaveFile turns that into a failed result.
            var fileNameWithoutExtension = origFileName.Substring(0, origFileName.Length - 4);
            var tempFileNameWithoutExtension = fileNameWithoutExtension + DateTime.Now.ToString("_MM_dd_yy_H_mm_ss");
            var tempFileName = tempFileNameWithoutExtension + ".xml";

            return CombineWithinDirectory(pathToLicenseFileDirectory, tempFileName);
        }

        private string GetPathWithFileName(string pathToLicenseFiles, string fileName)
        {
            return CombineWithinDirectory(pathToLicenseFiles, fileName);
        }

        private static string CombineWithinDirectory(string directory, string fileName)
        {
            var combinedPath = Path.Combine(directory, fileName);
            // Appends exactly one separator to the full directory path, so the prefix test rejects
            // sibling folders. For example, with directory C:\App\Licenses, "..\x.xml" resolves to
            // C:\App\x.xml, which does not start with C:\App\Licenses\ and throws. The comparison
            // ignores case, and the uncombined, possibly relative path is what gets returned.
            var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(combinedPath);

            if (!fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("File name '{0}' does not resolve to a path inside '{1}'", fileName, directory));
            }

            return combinedPath;
        }
        
        private void CreateAndSaveFile(string path, string fileContent)
        {
            FileStream fileStream = null;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                fileStream = File.Create(path);
                var bytes = new System.Text.UTF8Encoding(true).GetBytes(fileContent);

                fileStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                // The stream is closed even when the write fails. The exception still reaches
                // SaveFile, and a partly written temporary file can remain.
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }

        public FileModificationResult RenameFile(SaveFileResult fileResult)
        {
            try
            {
                // DeleteFile catches its own errors, and its result is ignored here. If the old
                // target cannot be deleted, File.Move then throws because the destination exists,
                // and the failure is reported with both paths.
                DeleteFile(fileResult.PathToFile);
                File.Move(fileResult.PathToTempFile, fileResult.PathToFile);

                return FileModificationResult.CreateSucceeded();
            }
            catch (Exception exception)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, LogSource, string.Format("Rename file '{0}' to '{1}' exception: '{2}'", fileResult.PathToTempFile, fileResult.PathToFile, exception));
                return FileModificationResult.CreateFailed(ResX.Ids_CantRenameFileObj(fileResult.PathToTempFile, fileResult.PathToFile, exception));
            }
        }

        public FileModificationResult DeleteFile(string pathToFile)
        {
            try
            {
                if (File.Exists(pathToFile))
                {
                    // Clearing attributes such as read-only lets File.Delete remove the file. A
                    // path that does not exist counts as success.
                    File.SetAttributes(pathToFile, FileAttributes.Normal);
                    File.Delete(pathToFile);
                }

                return FileModificationResult.CreateSucceeded();
            }
            catch (Exception exception)
            {
                LicenseLogService.InstanceEx.LOG_ERROR(ATLogEventType.ERROR, LogSource, string.Format("Delete file '{0}' exception: '{1}'", pathToFile, exception));
                return FileModificationResult.CreateFailed(ResX.Ids_CantDeleteFileObj(pathToFile, exception));
            }
        }
    }
}
