/*
 * Loads and saves one XML config file whose root element must carry an expected name. The
 * constructor records the path, root name and shared flag, then either starts a fresh document
 * holding only the root (no file on disk) or parses the file and keeps it only when its root
 * matches. On a mismatch Document() stays null, so HasDocument() is false, lookups return null and
 * Save2 skips an existing file. Callers read and edit through RootElement() and
 * FindRootChildElement(), then call Save2 to write the whole document back.
 */
#region

using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

#endregion

namespace DradaVia.SourceLinks
{
    /// <summary>
    ///     Small utility class for making single-level config files easier to load/save.
    /// </summary>
    internal class XmlConfigFile
    {
        /// <summary>
        /// Decides in Save2 whether a read-only file on disk may be made writable or the save is
        /// refused.
        /// </summary>
        private bool isShared;
        private string rootName;
        private string filePath;
        /// <summary>
        /// Null when the loaded file's root name differs from rootName; every reader goes through
        /// Document() with null checks.
        /// </summary>
        private XDocument document;

        public XmlConfigFile(string filename, string rootName, bool isShared)
        {
            SetFilePath(filename);
            SetRootName(rootName);
            SetIsShared(isShared);
            // The fields must be set first, because FilePath() and VerifyRootElement read them.
            if (!File.Exists(FilePath()))
                SetDocument(new XDocument(new XElement(rootName)));
            else
                SetDocument(VerifyRootElement(rootName));
        }

        private XDocument VerifyRootElement(string rootName)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs are ignored and no resolver is set, so the load does not fetch external
            // entities or referenced files.
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            readerSettings.IgnoreWhitespace = true;
            XDocument xDocument;
            using (XmlReader reader = XmlReader.Create(FilePath(), readerSettings))
                xDocument = XDocument.Load(reader);
            XElement root = xDocument.Root;
            // A file with root "Link" opened with rootName "SourceLinks" yields null here and
            // leaves the config without a document.
            if (root != null && root.Name == rootName)
                return xDocument;
            return null;
        }

        /// <summary>
        ///     Is the file on disk read-only?
        /// </summary>
        public bool IsFileReadOnly()
        {
            FileInfo fileInfo = new FileInfo(FilePath());
            if (fileInfo.Exists)
                return fileInfo.IsReadOnly;
            return false;
        }

        /// <summary>
        ///     Whether a read-only file may be made writable when saving.
        /// </summary>
        public bool IsShared()
        {
            return isShared;
        }

        private void SetIsShared(bool value)
        {
            isShared = value;
        }

        /// <summary>
        ///     Name of the root tag in the XML file.
        /// </summary>
        public string RootName()
        {
            return rootName;
        }

        private void SetRootName(string value)
        {
            rootName = value;
        }

        /// <summary>
        ///     Full path to the XML document.
        /// </summary>
        public string FilePath()
        {
            return filePath;
        }

        internal void SetFilePath(string value)
        {
            filePath = value;
        }

        /// <summary>
        ///     The root-level XML document.
        /// </summary>
        public XDocument Document()
        {
            return document;
        }

        private void SetDocument(XDocument value)
        {
            document = value;
        }

        /// <summary>
        ///     The root-level element in the document.
        /// </summary>
        public XElement RootElement()
        {
            // XDocument.Element looks only at the document's top level, so this returns the root
            // only when its name is RootName().
            return FindDocumentElement(RootName());
        }

        /// <summary>
        ///     True if the data loaded successfully.
        /// </summary>
        public bool HasDocument()
        {
            return Document() != null;
        }

        /// <summary>
        ///     Gets the first root-level element with the specified <paramref name="name" />.
        /// </summary>
        /// <param name="name">Name of the element to load.</param>
        /// <returns>The element if found, otherwise null.</returns>
        public XElement FindDocumentElement(XName name)
        {
            return Document()?.Element(name);
        }

        /// <summary>
        ///     Gets the first child of the root-level element with the specified <paramref name="childName" />.
        /// </summary>
        /// <param name="childName">Name of the child element to load.</param>
        /// <returns>The child element if it exists, otherwise null.</returns>
        public XElement FindRootChildElement(XName childName)
        {
            return RootElement()?.Element(childName);
        }

        /// <summary>
        /// Wraps every failure, including I/O errors and invalid characters rejected by
        /// CheckCharacters, in the logged catch at the end.
        /// </summary>
        public void Save2()
        {
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "\t";
            xmlWriterSettings.NewLineChars = Environment.NewLine;
            xmlWriterSettings.NewLineHandling = NewLineHandling.None;
            xmlWriterSettings.CheckCharacters = true;
            // Each attribute is written on its own line.
            xmlWriterSettings.NewLineOnAttributes = true;
            try
            {
                FileInfo fileInfo = new FileInfo(FilePath());
                if (fileInfo.Exists)
                {
                    // An unparsable or mismatched file is left untouched instead of being
                    // overwritten with nothing.
                    if (!HasDocument())
                        return;
                    // Shared files have their read-only flag cleared; other read-only files are
                    // logged and not written.
                    if (fileInfo.IsReadOnly)
                        if (IsShared())
                        {
                            fileInfo.IsReadOnly = false;
                        }
                        else
                        {
                            LinkUtilities.LogError("Attempt to modify read-only shared file: {0}", new object[] { fileInfo.FullName });
                            return;
                        }
                    string path = FilePath() + ".tmp";
                    // Clears any leftover temporary file before the writer creates it.
                    File.Delete(path);
                    using (XmlWriter writer = XmlWriter.Create(path, xmlWriterSettings))
                        Document()?.Save(writer);
                    // Read again after the write so a file still marked read-only is logged rather
                    // than replaced.
                    var fileAttributes = File.GetAttributes(FilePath());
                    if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        AstHost.j()?.WriteToLog("ERROR: [SourceLinks] attempting to Save() to readonly configuration file");
                    }
                    else
                    {
                        // Swaps the temporary copy into place with no backup file, ignoring
                        // metadata merge errors.
                        File.Replace(path, FilePath(), null, true);
                    }
                    // Removes the temporary file when it was not consumed by the replace, such as
                    // on the read-only branch.
                    File.Delete(path);
                }
                else
                {
                    XElement element = RootElement();
                    // A config whose root has no child elements creates no file, so empty settings
                    // leave nothing on disk.
                    if (element == null || !element.HasElements)
                        return;
                    DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(FilePath()));
                    if (!dirInfo.Exists)
                    {
                        dirInfo.Create();
                        // Walks up from the new directory to the first folder named ".va" and
                        // marks it hidden if it is not already.
                        for (; dirInfo != null; dirInfo = dirInfo.Parent)
                        {
                            if (dirInfo.Name.Equals(".va"))
                            {
                                if (dirInfo.Attributes.HasFlag(FileAttributes.Hidden))
                                    break;
                                dirInfo.Attributes |= FileAttributes.Hidden;
                                break;
                            }
                        }
                    }
                    using (XmlWriter writer = XmlWriter.Create(FilePath(), xmlWriterSettings))
                        Document()?.Save(writer);
                }
            }
            catch (Exception ex)
            {
                // The second argument is passed as true; the exception is logged, not rethrown, so
                // callers get no failure signal.
                LinkUtilities.LogException(ex, true);
            }
        }
    }
}
