/*
 * Extracts signed zip packages into folders, checks package signatures, and loads package
 * description XML into an IstaPackageGroup. Loading resolves XInclude elements by recursion up to
 * a chosen depth. Each include is replaced by the included root or, when that fails or the depth
 * is used up, by an istaInstallationMetaFile element naming the path. The merged document is then
 * checked against an XSD stored as an embedded resource and deserialized. All extractions of one
 * manager share one StreamWrapper.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using IXVIVAN.BelviVex.TricLogging;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;
    using IXVIVAN.BelviVex.TricPackaging.Signature;

    public class TricPackagingManager : ITricPackagingCore
    {
        /// <summary>
        /// Extraction sets AllFileSize to a nonzero length, so this wrapper keeps its byte counters
        /// from one extraction to the next on the same manager.
        /// </summary>
        private readonly StreamWrapper fileCopyStream;

        public TricPackagingManager()
        {
            this.fileCopyStream = new StreamWrapper();
        }

        public void Decompress(string packageFileName, string destinationPath, IProgressListener listener)
        {
            TricLogger.Debug("TricPackagingManager.Decompress", "Trying to decompress file from '{0}' to '{1}'", packageFileName, destinationPath);

            // Any failure, including a part path outside the destination, is logged as a warning
            // and rethrown.
            try
            {
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                this.ExtractAllFileFromPackageFile(packageFileName, destinationPath, listener);
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("TricPackagingManager.Decompress", exception);
                throw;
            }
        }

        /// <summary>
        /// packageStructure is a file path. A validationDepth of -1 expands includes without limit,
        /// 0 turns top-level includes into meta file elements, and n loads n levels. A null
        /// releasedFiles turns off the release check.
        /// </summary>
        public IIstaPackageGroup DeserializeIstaPackageStructure(string packageStructure, IEnumerable<string> releasedFiles = null, int validationDepth = -1)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(IstaPackageGroup));
            // This call is outside the try, so a missing or unreleased top document throws to the
            // caller instead of returning null.
            var doc = LoadXmlDocument(packageStructure, false, validationDepth, releasedFiles);
            try
            {
                // ValidateSchemaFile wraps every failure as XmlSchemaValidationException, so the
                // first catch also takes a missing schema resource.
                ValidateSchemaFile((doc));
            }
            catch (XmlSchemaValidationException exception)
            {
                TricLogger.Warning("TricPackaging.DeserializeIstaPackageStructure", "Validation of file '{0}' not OK. File will be ignored. Validation error: \n\r {1}", packageStructure, exception.Message);
                return null;
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("TricPackaging.DeserializeIstaPackageStructure", exception);
                                return null;
            }

            // Deserialization errors are not caught here.
            return serializer.Deserialize(doc.Root.CreateReader()) as IIstaPackageGroup;
        }

        /// <summary>
        /// Returns true only when the signature manager accepts the package. A rejected signature
        /// or any exception while opening or checking gives false.
        /// </summary>
        public bool CheckArchivePackage(string packageFileName)
        {
            TricLogger.Debug("TricPackagingManager.CheckArchivePackage", "Trying to check the  archive file '{0}'", packageFileName);
            bool validPackage = false;

            try
            {
                using (var package = (ZipPackage)Package.Open(packageFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    TricLogger.Debug("TricPackagingManager.CheckArchivePackage", "Trying to check the package signature", packageFileName);
                    var packageSignatureManager = new PackageSignatureManager();
                    if (!packageSignatureManager.CheckPackageSignature(package))
                    {
                        TricLogger.Error("TricPackagingManager.CheckArchivePackage()", "Invalid or missing package Signature for {0}", packageFileName);
                    }
                    else
                    {
                        validPackage = true;
                    }
                }
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("TricPackagingManager.CheckArchivePackage", exception);
            }

            return validPackage;
        }

        private void ExtractAllFileFromPackageFile(string fileName, string outPath, IProgressListener listener)
        {
            // Progress is measured against the package file's length, while the bytes counted are
            // the extracted part bytes.
            this.fileCopyStream.AllFileSize = new FileInfo(fileName).Length;
            using (var package = (ZipPackage)Package.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TricLogger.Debug("TricPackagingManager.ExtractAllFileFromPackageFile", "Trying to extract all files from '{0}' into '{1}'", fileName, outPath);

                var digitalSignatureManager = new PackageSignatureManager();
                digitalSignatureManager.CheckPackageSignature(package);

                if (!Directory.Exists(outPath))
                {
                    Directory.CreateDirectory(outPath);
                }

                // The trailing separator makes the prefix test exact: with base "C:\out\", a file
                // under "C:\out2" does not pass as inside "C:\out".
                string basePath = Path.GetFullPath(outPath);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                foreach (PackagePart part in package.GetParts())
                {
                    // Substring(1) drops the leading '/' of the part URI, so "/data/a.xml" becomes
                    // "data/a.xml" under outPath.
                    string file = Path.Combine(outPath, part.Uri.OriginalString.Substring(1));

                    // This case-sensitive substring test skips signature parts and relationship
                    // parts such as "_rels/.rels", as well as any other part whose path contains
                    // these texts.
                    if (file.Contains("digital-signatur") || file.Contains("rels"))
                    {
                        // Don't copy digital signature files
                        continue;
                    }

                    // A part resolving outside outPath, e.g. "/../x.xml", stops the whole
                    // extraction; parts written before it stay on disk.
                    if (!Path.GetFullPath(file).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The package part '{0}' points outside of the destination folder '{1}'.", part.Uri.OriginalString, outPath));
                    }

                    string directory = Path.GetDirectoryName(file);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // FileMode.Create overwrites an existing file of the same name.
                    using (var fileStream = new FileStream(file, FileMode.Create))
                    {
                        using (Stream sourceStream = part.GetStream())
                        {
                            this.fileCopyStream.CopyStream(sourceStream, fileStream, listener);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first embedded resource whose name contains the schema file name, or null.
        /// ValidateSchemaFile then fails on the null stream, and the failure surfaces as a
        /// validation exception.
        /// </summary>
        private static Stream GetSchemaStream()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            foreach (var resourceName in executingAssembly.GetManifestResourceNames())
            {
                if (resourceName.Contains("iapInstall.xsd"))
                {
                    return executingAssembly.GetManifestResourceStream(resourceName);
                }
            }

            TricLogger.Error("TricPackagingManager.GetSchemaStream", "The schema file 'iapInstall.xsd' could not be found.");
            return null;
        }

        public static void ValidateSchemaFile(XDocument xmlPackageStructure)
        {
            try
            {
                using (var schemaStream = GetSchemaStream())
                {
                    var settings = new XmlReaderSettings();
                    // Only this one schema, for the package namespace, is used.
                    settings.Schemas.Add("http://www.ixvivan.com/ista/v2", XmlReader.Create(schemaStream));
                    settings.ValidationType = ValidationType.Schema;
                    // With no handler attached, the first schema error throws from Read. With
                    // None, inline schemas, location hints and identity constraints are not
                    // processed and warnings are not reported.
                    settings.ValidationFlags = XmlSchemaValidationFlags.None;

                    XmlReader xmlReader = XmlReader.Create(xmlPackageStructure.Root.CreateReader(), settings);
                    // Reading every node to the end is what drives validation; nothing read is
                    // kept.
                    while (!xmlReader.EOF)
                    {
                        xmlReader.Read();
                    }
                }
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("TricPackagingManager.ValidateSchemaFile", exception);
                // The original stays as InnerException, and every failure reaches callers as a
                // validation error.
                throw new XmlSchemaValidationException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Replaces an include element with a meta file element that refers to the included file.
        /// </summary>
        /// <param name="includeElement">The include element.</param>
        /// <param name="filePath">The file path.</param>
        public static void ReplaceInclude(XElement includeElement, string filePath)
        {
            // GetDefaultNamespace gives the default namespace in scope at the include, which is
            // the host document's, not the XInclude one. Example: in a document whose default
            // namespace is N, an include with href "b.xml" becomes an istaInstallationMetaFile
            // element in N with filePath "dir\b.xml".
            XNamespace defaultNamespace = includeElement.GetDefaultNamespace();
            var metaFileElement = new XElement(defaultNamespace + "istaInstallationMetaFile");
            metaFileElement.SetAttributeValue("filePath", filePath);
            includeElement.ReplaceWith(metaFileElement);
        }

        #region Private methods

        /// <summary>
        /// Loads the XML document with released files.
        /// </summary>
        /// <param name="xmlFile">The XML document filename or the XML content itself if "parse" is true.</param>
        /// <param name="parse">Indicates if "xmlFile" is to be treated as a file or as an XML document.</param>
        /// <param name="depth">The level down to that dependent documents should be loaded.</param>
        /// <param name="releasedFiles">The relative file paths of the files that are stored in the released directory. If <code>null</code> the check for released files is turned off.</param>
        /// <returns></returns>
        private static XDocument LoadXmlDocument(string xmlFile, bool parse, int depth, IEnumerable<string> releasedFiles = null)
        {
            // Empty text also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(xmlFile))
            {
                throw new ArgumentNullException("xmlFile");
            }

            if (!parse)
            {
                if (!File.Exists(xmlFile))
                {
                    throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "The XML document '{0}' could not be found.", xmlFile), xmlFile);
                }

                // The path is looked up exactly as the caller built it. For an include, that is
                // the parent's folder combined with href: a parent "pkg\a.xml" with href "b.xml"
                // checks "pkg\b.xml".
                if ((releasedFiles != null) && (releasedFiles.Contains(xmlFile) == false))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The XML document '{0}' is not in the list of released files.", xmlFile));
                }
            }

            // When parse is true, xmlFile holds XML text and include paths are taken as written,
            // since there is no folder to resolve them against.
            var document = parse
                ? XDocument.Parse(xmlFile)
                : XDocument.Load(xmlFile);
            var xInclude = (XNamespace)"http://www.w3.org/2001/XInclude";

            // Includes without href are left untouched. ToList fixes the set first, because each
            // include is replaced inside the loop and a live Descendants query would be disturbed.
            var includeElements = document.Descendants(xInclude + "include").Where((element) =>
                {
                    return element.Attribute("href") != null;
                }).ToList();

            foreach (var includeElement in includeElements)
            {
                // GetDirectoryName of a bare file name is empty, so href is then resolved against
                // the current directory.
                string workingDir = parse ? string.Empty : Path.GetDirectoryName(xmlFile);
                string includePath = includeElement.Attribute("href").Value;
                string fullPath = string.IsNullOrEmpty(workingDir)
                                      ? includePath
                                      : Path.Combine(workingDir, includePath);
                // With depth 1, this document's includes load with childDepth 0, and their own
                // includes become meta file elements. A negative depth never decreases, so loading
                // goes on as long as included documents have includes.
                int childDepth = depth;
                if (depth >= 0)
                {
                    if (depth == 0)
                    {
                        ReplaceInclude(includeElement, fullPath);
                        continue;
                    }

                    childDepth--;
                }

                // Each nested call resolves its own includes, so only the included document's own
                // load failure arrives here. Any failure leaves a meta file element in place, and
                // the remaining includes still load.
                try
                {
                    var includedDocument = LoadXmlDocument(fullPath, false, childDepth, releasedFiles);
                    // The included root takes the include element's place, bringing its already
                    // resolved children with it.
                    includeElement.ReplaceWith(includedDocument.Root);
                }
                catch (FileNotFoundException)
                {
                    TricLogger.Warning(
                        "TricPackagingManager.LoadXmlDocument", "XML '{0}':\nThe dependent XML document '{1}' could not be found.", xmlFile, fullPath);

                    // replace the <include...> element with an <istaInstallationMetaFile.../> element indicating it threw an exception
                    ReplaceInclude(includeElement, fullPath);
                }
                catch (InvalidOperationException)
                {
                    TricLogger.Warning(
                        "TricPackagingManager.LoadXmlDocument", "XML '{0}':\nThe dependent XML document '{1}' is not in the list of released files.", xmlFile, fullPath);
                    ReplaceInclude(includeElement, fullPath);
                }
                catch (Exception exception)
                {
                    TricLogger.Warning("TricPackagingManager.LoadXmlDocument", "XML '{0}':\nThe dependent XML document '{1}' could not be loaded.", xmlFile, fullPath);
                    TricLogger.WarningException("TricPackagingManager.LoadXmlDocument", exception);

                    // replace the <include...> element with an <istaInstallationMetaFile.../> element indicating it threw an exception
                    ReplaceInclude(includeElement, fullPath);
                }
            }

            return document;
        }
        #endregion
    }
}
