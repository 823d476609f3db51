using System;
using System.IO;
using System.Xml.Linq;
using System.Xml;

namespace DradaVia.SourceLinks
{
	class XmlConfigFile
	{
		private bool _isSharedFile;
		private string _rootName;
		private string _filePath;
		private XDocument _localDoc;

		public XmlConfigFile(string settingsFilePath, string rootname, bool isSharedFile)
		{
			FilePath = settingsFilePath;
			RootName = rootname;
			IsShared = isSharedFile;

			// If the file already exists, load it
			if (File.Exists(FilePath))
			{
				Document = LoadDocument();
			}
			else
			{
				Document = new XDocument(new XElement(rootname));
			}
		}

		private XDocument LoadDocument()
		{
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			readerSettings.DtdProcessing = DtdProcessing.Prohibit;
			readerSettings.XmlResolver = null;
			XDocument xSettingsDoc;
			using (XmlReader xReader = XmlReader.Create(FilePath, readerSettings))
			{
				xSettingsDoc = XDocument.Load(xReader);
			}
			XElement rootNode = xSettingsDoc.Root;
			return
				rootNode == null || rootNode.Name != RootName
					? null
					: xSettingsDoc;
		}

		public bool IsFileReadOnly
		{
			get
			{
				FileInfo fileInfo = new FileInfo(FilePath);
				return fileInfo.Exists && fileInfo.IsReadOnly;
			}
		}

		public bool IsShared
		{
			get { return _isSharedFile; }
			private set { _isSharedFile = value; }
		}

		public string RootName
		{
			get { return _rootName; }
			private set { _rootName = value; }
		}

		public string FilePath
		{
			get { return _filePath; }
			internal set { _filePath = value; }
		}

		public XDocument Document
		{
			get { return _localDoc; }
			private set { _localDoc = value; }
		}

		public XElement RootElement
		{
			get { return GetDocumentElement(RootName); }
		}

		public bool HasDocument
		{
			get { return Document != null; }
		}

		/// <summary>
		/// Gets the specified element from the local document's root node
		/// </summary>
		public XElement GetDocumentElement(XName elementPath)
		{
			return Document?.Element(elementPath);
		}

		/// <summary>
		/// Gets the specified element from the current root node
		/// </summary>
		public XElement GetSettingsElement(XName elementPath)
		{
			return RootElement?.Element(elementPath);
		}

		/// <summary>
		/// Writes the specified document to file
		/// </summary>
		public void Save2()
		{
			XmlWriterSettings writerSettings = new XmlWriterSettings();
			writerSettings.Indent = true;
			writerSettings.IndentChars = "\t";
			writerSettings.NewLineChars = Environment.NewLine;
			writerSettings.NewLineHandling = NewLineHandling.None;
			writerSettings.CheckCharacters = true;
			writerSettings.NewLineOnAttributes = true;
			try
			{
				// If the file currently exists...
				FileInfo curSettingsFileInfo = new FileInfo(FilePath);
				if (curSettingsFileInfo.Exists)
				{
					if (!HasDocument)
						return;
					if (curSettingsFileInfo.IsReadOnly)
					{
						if (IsShared)
						{
							curSettingsFileInfo.IsReadOnly = false;
						}
						else
						{
							SourceLinkUtil.LogError("Attempt to modify read-only shared file: {0}", curSettingsFileInfo.FullName);
							return;
						}
					}

					// Use a temporary filename
					String tempFileName = FilePath + ".tmp";

					// Delete the temporary filename if it already exists
					File.Delete(tempFileName);

					// Write to the temporary file
					using (XmlWriter xWriter = XmlWriter.Create(tempFileName, writerSettings))
					{
						Document?.Save(xWriter);
					}

					// Swap the new file in using the old file as a backup
					FileAttributes attrExisting = File.GetAttributes(FilePath);
					if (attrExisting.HasFlag(FileAttributes.ReadOnly))
					{
						SourceLinkManager.GetVaService()?.WriteToLog("ERROR: [SourceLinks] attempting to Save() to readonly configuration file");
					}
					else
					{
						File.Replace(tempFileName, FilePath, null, true);
					}

					File.Delete(tempFileName);
				}

				// The file doesn't exist yet
				else
				{
					// Don't bother saving if there's no settings to save

					XElement xParentNode = RootElement;
					if (xParentNode == null || !xParentNode.HasElements)
					{
						return;
					}

					// Make sure the directory descriptor exists
					DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(FilePath));
					if (!directoryInfo.Exists)
					{
						// Force the .va folder to be hidden
						directoryInfo.Create();
						DirectoryInfo di = directoryInfo;
						while (di != null)
						{
							if (di.Name.Equals(SourceLinkPaths.ConfigFolderName))
							{
								if (di.Attributes.HasFlag(FileAttributes.Hidden))
								{
									break;
								}
								di.Attributes |= FileAttributes.Hidden;
								break;
							}
							di = di.Parent;
						}
					}

					// Write to file
					using (XmlWriter xWriter = XmlWriter.Create(FilePath, writerSettings))
					{
						Document?.Save(xWriter);
					}
				}
			}
			catch (Exception e)
			{
				SourceLinkUtil.LogException(e, true);
			}
		}
	}
}
