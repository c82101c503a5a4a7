/*
 * Converts HTML topics into XHTML files and imports the images, stylesheets, multimedia, snippets
 * and audio they link to, rewriting links so they point at the copied files. ImportAsync drives
 * the work: it can first gather more topics by following topic links breadth-first, then loads,
 * converts and writes each topic through GenerateFile. For each topic it collects resources,
 * orders them so linked-to files come first, places each one by the ImportResources setting,
 * copies it, and rewrites the topic's links. Renames forced by non-overwritable paths build up in
 * RenamedResources, so every copied stylesheet is rewritten a second time once all topics are
 * done. Fields such as mProcessedResources and mSourceToTargetMap are shared across topics, so a
 * resource is copied once and later topics only relink to it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.FileBrowserKit;
using TELTATRO.HtmlKit;
using TELTATRO.HtmlMarkupValidatorKit;
using TELTATRO.ReplicatedFileSystemKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultHtmlImportKit;

/// <summary>
/// Apart from StylesheetMap and RenamedResources, which ImportAsync resets, the collections held
/// here keep growing across ImportAsync calls on the same instance, and CleanUp clears none of
/// them.
/// </summary>
public class HtmlImporter : ImporterBase
{
	/// <summary>
	/// Has the same signature as ConfirmPaste, which asks the user how to handle a file that
	/// already exists at the target.
	/// </summary>
	public delegate ReplaceFileResult ConfirmPasteDelegate(IUrl source,
	  IUrl target, IUrl targetProxy);

	/// <summary>
	/// Maps each copied source stylesheet to its target so the final pass in ImportAsync can
	/// rewrite it again after all renames are known.
	/// </summary>
	protected Dictionary<Url, Url> StylesheetMap { get; set; }
	/// <summary>
	/// Maps a resource's planned target to the name it was given instead because that path was
	/// non-overwritable; links are renamed from key to value.
	/// </summary>
	protected Dictionary<IUrl, IUrl> RenamedResources { get; set; }

	#region Public properties

	/// <summary>
	/// Every topic that loads is added, before its conversion runs, so this also lists topics whose
	/// conversion later failed.
	/// </summary>
	public UrlList ChangedFiles {
		get => this._changedFiles;
		set => this._changedFiles = value;
	}


	/// <summary>
	/// Filled only by ParseHtmlFileLinks with the target URLs of linked files it converted.
	/// </summary>
	public UrlList LinkedFiles => this._linkedFiles;

	/// <summary>
	/// Returns a new list built from the target URLs of copied resources, so changing it does not
	/// alter the importer's own set.
	/// </summary>
	public UrlList Resources => [.. this.mResources];

	/// <summary>
	/// Keyed by converted target topic, with the source topic it came from as value.
	/// </summary>
	public Dictionary<Url, Url> ConvertedFilesMap => this.mConvertedFilesMap;

	/// <summary>
	/// Keyed by a resource's target location, with the source resource as value; only the first
	/// source copied to a target is kept.
	/// </summary>
	public Dictionary<Url, Url> ConvertedResourceMap => this.mConvertedResourceMap;

	public bool SkipPasteCheck { get; set; }

	public Editor? RootEditor { get; set; }

	public HtmlImporterSettings Settings { get; set; }

	public bool RunWithoutUI { get; set; }

	public object? RefWindow { get; set; }
	#endregion

	#region API - Virtual

	/// <summary>
	/// When true and linked files are followed, all collected topics are tagged with their common
	/// parent folder, so their targets keep their paths below that folder.
	/// </summary>
	protected virtual bool ComputeCommonRoot => true;

	/// <summary>
	/// Only local files that exist are copied; any other link is left as written in the topic.
	/// </summary>
	protected virtual bool ShouldCopyResource(IUrl resource)
	{
		return resource.IsLocalFile && resource.DoesFileExist();
	}

	/// <summary>
	/// Each kind of resource is written differently: stylesheets and XML files have their own links
	/// rewritten first, while other files are copied as they are. In each branch an existing target
	/// is removed before the new content is written.
	/// </summary>
	protected virtual async Task CopyResourceAsync(Url resource,
	  IUrl targetResource,
	  IUrl sourceTopic,
	  IUrl targetTopic,
	  UrlList resources)
	{
		if (resource.HasExtensionIn(FileExtensions.StyleSheet))
		{
			// The rewritten text comes from the parsed source stylesheet, with the renames known
			// so far; the final pass in ImportAsync rewrites it again from the source.
			var s = this.UpdateStyleSheetLinks(resource, targetResource,
			  this.RenamedResources);

			if (targetResource.DoesFileExist())
			{
				FileSystem.Shared.DeleteFile(targetResource);
			}

			FileSystem.Shared.TryWriteToDisk(s, targetResource);

			if (!this.StylesheetMap.ContainsKey(resource))
			{
				// Only the first target of a stylesheet is recorded, so the final pass rewrites
				// that one.
				this.StylesheetMap.Add(resource, (Url)targetResource);
			}
		}
		else if (resource.Extension == "svg")
		{
			if (targetResource.DoesFileExist())
			{
				FileSystem.Shared.DeleteFile(targetResource);
			}

			// SVG files are written out with UTF-8 encoding instead of being copied byte for byte.
			FileSystem.Shared.TryWriteToDisk(resource, targetResource,
			  Encoding.UTF8);
		}
		else if (XmlDocumentWrapper.IsXmlFile(resource, true))
		{
			var xmlDoc = new HtmlDocument();
			xmlDoc.Load(resource);
			// An XML resource's links are rewritten relative to the resource's own target, which
			// is passed as the target argument.
			this.UpdateResourceLinks(xmlDoc, targetResource, targetTopic,
			  resources, this.RenamedResources);

			var targetXmlDoc = xmlDoc.ToXmlDocument();

			if (targetResource.DoesFileExist())
			{
				FileSystem.Shared.DeleteFile(targetResource);
			}

			XmlDocumentWrapper.Save(targetXmlDoc, targetResource);
		}
		else
		{
			FileSystem.Shared.CopyFile(resource, targetResource,
			  DeleteOldAction.True, ReadOnlyAction.True);
		}
	}

	protected virtual async Task<bool> IsTopicLinkAsync(IUrl url)
	{
		return url.HasExtensionIn(FileExtensions.Topic);
	}

	protected virtual async Task<Url> NormalizeTopicLinkAsync(IUrl url)
	{
		return url.ToNormalizedPlainPath();
	}

	/// <summary>
	/// Runs rounds until a round finds no topic that was not already collected, so a set of topics
	/// that link to each other still ends.
	/// </summary>
	private async Task CollectLinkedFilesAsync()
	{
		do
		{
			await this.ProcessCurrentLinksAsync();
		} while (this._filesToParse.Count != 0);
	}

	/// <summary>
	/// One breadth-first round: parses every file queued by the round before and queues the topic
	/// links that were found for the next round.
	/// </summary>
	private async Task ProcessCurrentLinksAsync()
	{
		var filesFound = new UrlDictionary();

		foreach (var source in this._filesToParse)
		{
			var sourceDoc = new HtmlDocument();

			// A topic that fails to load is not marked as collected and adds no links.
			if (await this.LoadTopicAsync(source, sourceDoc))
			{
				_ = this.mCollectedFiles.AddUnique(source.ToUrl());

				var loadedFiles = sourceDoc.CollectLinks();

				foreach (var link in loadedFiles)
				{
					if (await this.IsTopicLinkAsync(link))
					{
						var normLink =
						  await this.NormalizeTopicLinkAsync(link);

						// Every found link is tagged with the root topic it came from: a source
						// from the first round has no Tag and is its own root, and a deeper file
						// passes on the root it already carries.
						IUrl rootTopic = null;

						if (source.Tag is not null)
						{
							rootTopic = source.Tag as Url;
						}
						else
						{
							rootTopic = source;
						}

						normLink.Tag = rootTopic;

						_ = filesFound.AddUnique(normLink);
					}
				}
			}
		}

		// The queue is rebuilt from only the links not yet collected; a link found in several
		// files is queued once, carrying the Tag of the first file that found it.
		this._filesToParse.Clear();

		foreach (var file in filesFound)
		{
			if (!this.mCollectedFiles.Contains(file))
			{
				_ = this._filesToParse.AddUnique(file);
			}
		}
	}

	/// <summary>
	/// Returns false after logging if the file is missing or cannot be parsed. If its encoding
	/// cannot be read, it logs that and loads with the default encoding.
	/// </summary>
	protected virtual async Task<bool> LoadTopicAsync(IUrl topic,
	  HtmlDocument topicDoc)
	{
		if (!topic.DoesFileExist())
		{
			var fileDoesNotExistMsg = string.Format(
			  /* TRANSLATION: HtmlImportPreprocessor.cs: Unable to locate file, {0}. */
			  StringResources.Get(34, "Unable to locate file: {0}."),
			  topic.ToFileSystemPath());

			this.ExecContext.LogException(new LogEntry(fileDoesNotExistMsg));

			return false;
		}

		Encoding encoding = null;

		try
		{
			encoding = XmlDocumentWrapper.GetEncoding(topic);
		}
		catch (Exception)
		{
			var unableToGetEncodingMsg = string.Format(
			  /* TRANSLATION: HtmlImporter.cs: Unable to get file encoding for {0}. Using default file encoding. */
			  StringResources.Get(43, "Unable to get file encoding for {0}. Using " +
			  "default file encoding."), topic.ToFileSystemPath());

			this.ExecContext.LogException(new LogEntry(unableToGetEncodingMsg));
		}

		try
		{
			if (encoding != null)
			{
				topicDoc.Load(topic, encoding);
			}
			else
			{
				topicDoc.Load(topic);
			}
		}
		catch (Exception)
		{
			var unableToLoadFile = string.Format("{0}: {1}",
			  /* TRANSLATION: HtmlImporter.cs: Unable to load file. */
			  StringResources.Get(41, "Unable to load file"), topic.ToFileSystemPath());

			this.ExecContext.LogException(new LogEntry(unableToLoadFile));

			return false;
		}

		return true;
	}

	/// <summary>
	/// By default the target keeps the source file's name.
	/// </summary>
	protected virtual async Task<string> GetTargetTopicFileNameAsync(
	  IUrl sourceTopic)
	{
		return sourceTopic.Name;
	}

	/// <summary>
	/// Gives the text shown in the log for each topic being converted; by default its file system
	/// path.
	/// </summary>
	protected virtual async Task<string> GetSourceTopicDisplayStringAsync(
	  IUrl sourceTopic)
	{
		return sourceTopic.ToFileSystemPath();
	}

	/// <summary>
	/// Runs once, after all topics and the final stylesheet pass; by default it does nothing.
	/// </summary>
	protected virtual async Task PostProcessTopicsAsync()
	{
		return;
	}
	#endregion

	#region Imports
	/// <summary>
	/// Returns true even when single topics or resources fail, because those errors are logged and
	/// the loop moves on. Only an abort, raised by ThrowOnAborted or rethrown from the conversion,
	/// leaves the method early.
	/// </summary>
	public override async Task<bool> ImportAsync()
	{
		IUrlList topics = null;

		if (this.Settings.ImportLinkedHtmlFiles)
		{
			this.SetProgress(0, this.SourceUrls.Count);
			this.SetProgress(0);

			var collectLinkedFilesMsg =
			  /* TRANSLATION: HtmlImporter.cs: Collecting all linked HTML files... */
			  StringResources.Get(42, "Collecting all linked HTML files...");

			this.ExecContext.LogStandard(collectLinkedFilesMsg);
			// The given sources form the first round; CollectLinkedFilesAsync puts them into the
			// collected set as they load, so sources that fail to load are left out of the topics.
			this._filesToParse.AddRange(this.SourceUrls);

			await this.CollectLinkedFilesAsync();

			topics = new UrlList(this.mCollectedFiles);

			if (this.ComputeCommonRoot)
			{
				// For example, sources in C:/src/a/ and C:/src/b/ would share C:/src/, so a topic
				// C:/src/a/x.htm gets rel a/x.htm and lands at TargetFolder/a/x.htm.
				var commonRoot = topics.ComputeCommonParentFolder();

				if (commonRoot is not null)
				{
					foreach (var topic in topics)
					{
						// This replaces the root-topic Tag set while collecting, so every topic is
						// placed relative to the same folder.
						topic.Tag = commonRoot.ToUrl();
					}
				}
			}
		}
		else
		{
			// The given sources are used as they are, with no collection step, so a topic with no
			// Tag goes straight into TargetFolder by name.
			topics = this.SourceUrls;
		}

		this.SetProgress(0, topics.Count);
		this.SetProgress(0);

		var convertingTopics =
		  /* TRANSLATION: HtmlImporter.cs: Converting files to XHTML. */
		  StringResources.Get(33, "Converting files to XHTML:");

		this.ExecContext.LogStandard(convertingTopics);

		// Reset on each import, because the final stylesheet pass and link renaming read them for
		// this run only.
		this.StylesheetMap = [];
		this.RenamedResources = [];

		Dictionary<IUrl, IUrl> resourceToImportMap = [];

		foreach (var topic in topics)
		{
			// Checked before each topic, so an abort takes effect between topics.
			this.ExecContext.ThrowOnAborted();

			var topicDoc = new HtmlDocument();

			if (await this.LoadTopicAsync(topic, topicDoc))
			{
				// The backup is taken before the topic is converted, and only when the root editor
				// supports a backups folder.
				if (this.Settings.CreateBackups && this.RootEditor is not null && this.RootEditor.SupportsBackupsFolder)
				{
					this.RootEditor.AddBackup(topic, true);
				}

				var converter = new TopicConverter
				{
					ExecContext = this.ExecContext
				};
				this.ChangedFiles.Add(topic.ToUrl());

				this.ExecContext.LogStandard(
				  /* TRANSLATION: HtmlImporter.cs: Converting {0}. */
				  StringResources.Get(35, "Converting \"{0}\""),
				  await this.GetSourceTopicDisplayStringAsync(topic));

				try
				{
					converter.ConvertTopic(topicDoc);

					var htmlEl = (topicDoc.DocumentElement as HtmlElementNode)
					  .FindElementNoCase(
					  "html", HtmlFindMethod.BreadthFirstSearch);

					if (this.Settings.KeepSourceLinks)
					{
						// Records the source path on the html element so the converted topic keeps
						// a link back to where it came from.
						_ = htmlEl.SetAttributeValueNoCase("TorbeTra:sourceDocument",
						  topic.ToFileSystemPath());
					}

					var sourceTopic = topic.Clone();
					IUrl targetTopic = null;

					if (this.Settings.TargetFolder is not null)
					{
						// The Tag is either the common root folder set above or the root topic
						// file set while following links.
						var parent = topic.Tag as Url;

						if (parent is not null)
						{
							if (parent.IsFolderPath)
							{
								var rel =
								  sourceTopic.ToRelativeFile(parent);
								var targetTopicFolder = new Url(this.Settings.TargetFolder,
								  rel).ToFolder();

								targetTopic = targetTopicFolder.AddFile(await this.GetTargetTopicFileNameAsync(sourceTopic));

								// A parent is mapped to its target folder only once, by the first
								// topic that has that parent; UpdateResourceLinks reads this map
								// to relink resources.
								if (!this.mSourceToTargetMap.ContainsKey(parent))
								{
									Url mapUrl = null;

									// When the topic sits directly in the parent folder, the map
									// points at the topic's own target folder.
									if (parent.EqualsNormalizedPlain(sourceTopic.ToFolder()))
									{
										mapUrl = new Url(this.Settings.TargetFolder, rel.ToFolder());
									}
									else
									{
										// Otherwise the loop keeps the last non-empty folder that
										// repeated ToFolder calls give, the outermost folder of
										// rel, so the map points at TargetFolder joined with that
										// first folder level.
										IUrl outermostFolder = rel.ToFolder();
										IUrl folder = rel.Clone();

										while ((folder = folder.ToFolder()) is not null && !folder.IsEmpty)
										{
											outermostFolder = folder;
										}

										mapUrl = new Url(this.Settings.TargetFolder, outermostFolder);
									}

									this.mSourceToTargetMap.Add(parent,
									  mapUrl);
								}
							}
							else
							{
								// With a root topic file as parent, the target path is taken
								// relative to that file.
								var rel = sourceTopic.ToRelativeFile(parent);

								var targetTopicFolder = new Url(
								  this.Settings.TargetFolder, rel).ToFolder();

								targetTopic = targetTopicFolder.AddFile(await this.GetTargetTopicFileNameAsync(sourceTopic));
							}
						}

						if (targetTopic is null)
						{
							// A topic with no usable Tag is placed directly in TargetFolder.
							targetTopic = this.Settings.TargetFolder.AddFile(await this.GetTargetTopicFileNameAsync(sourceTopic));
						}
					}
					else
					{
						// Without a TargetFolder the topic is converted in place, and GenerateFile
						// replaces the source file.
						targetTopic = topic.Clone();
					}

					// Measured against the temporary target folder, this path is what the
					// non-overwritable check compares.
					var relTopic = targetTopic.ToRelative(
					  this.Settings.TempTargetFolder);

					// Rename the target if there is already a converted file with the
					// same name and path or the paste should never be confirmed.
					if (this.SkipPasteCheck)
					{
						this.RenameTargetTopicUntilUnique(ref targetTopic,
						  ref relTopic);
					}
					else if (this.mConvertedFilesMap.ContainsKey(targetTopic as Url)
					  || this.NonOverwritableFiles is not null
					  && this.NonOverwritableFiles.ContainsNoCase(
					  relTopic.ToUnescapedString()))
					{
						this.RenameTargetTopicUntilUnique(ref targetTopic,
						  ref relTopic);
					}

					// An existing target is checked out before it is overwritten.
					if (this.Settings.SourceControlProvider is not null
					  && targetTopic.DoesFileExist())
					{
						this.Settings.SourceControlProvider.CheckOut(targetTopic.ToUrlList());
					}

					if (this.Settings.ImportResources != ImportResourcesLocation.NoImport)
					{
						// Resources must be collected from the converted document before links are
						// rewritten, because collection resolves them as they stand in the source.
						var resources = this.CollectResources(topicDoc,
						  sourceTopic);
						var orderedResources =
						  this.OrderResourcesForProcessing(resources, sourceTopic);

						this.SetProgress2(0, orderedResources.Count);

						foreach (var resource in orderedResources)
						{
							// mProcessedResources is shared across topics, so a resource used by
							// several topics is copied once; later topics still get their links
							// rewritten at the end of this block.
							if (this.ShouldCopyResource(resource) && !this.mProcessedResources.Contains(resource))
							{
								IUrl rel = null;
								IUrl loc = this.Settings.ResourcesFolder;

								switch (this.Settings.ImportResources)
								{
									// For example, a linked pics/logo.png becomes logo.png under
									// ResourcesFolder/Images; a file with no known extension goes
									// straight into ResourcesFolder.
									case ImportResourcesLocation.OneResourceFolder:
									rel = new Url(
									  resource.GetFileNameAndExtension(),
									  UrlParseOptions.None,
									  UriKind.RelativeOrAbsolute);

									if (resource.HasExtensionIn(
									  FileExtensions.Image))
									{
										loc = new Url(loc, "Images");
									}
									else if (resource.HasExtensionIn(
									  FileExtensions.StyleSheet))
									{
										loc = new Url(loc, "StyleSheets");
									}
									else if (resource.HasExtensionIn(
									  FileExtensions.Multimedia))
									{
										loc = new Url(loc, "Multimedia");
									}
									else if (resource.HasExtensionIn(
									  FileExtensions.Snippet))
									{
										loc = new Url(loc, "Snippets");
									}
									else if (resource.HasExtensionIn(
									  FileExtensions.Audio))
									{
										loc = new Url(loc, "Audio");
									}

									break;

									case ImportResourcesLocation.SourceResourceLocation:
									// The resource's Tag chain is walked to its outermost
									// ancestor. If that ancestor is a folder, the path is taken
									// relative to it; if it is a file, relative to that file. The
									// result is flattened in both cases.
									var bestTag = resource.Tag as Url;
									Url topLevelTag = null;

									if (bestTag != null)
									{
										if (bestTag.IsFolderPath)
										{
											topLevelTag = bestTag;
										}
										else
										{
											var tempTag = bestTag.Tag as Url;
											var nextTag = tempTag;

											while (nextTag != null)
											{
												nextTag = nextTag.Tag as Url;

												if (nextTag != null)
												{
													tempTag = nextTag;
												}
											}

											if (tempTag != null)
											{
												if (tempTag.IsFolderPath)
												{
													topLevelTag = tempTag;
												}
												else
												{
													rel = resource.ToRelative(tempTag).ToFlattenUrl();
												}
											}
										}

										if (topLevelTag != null)
										{
											rel = resource.ToRelative(topLevelTag.ToFolder()).ToFlattenUrl();
										}
									}

									// This covers a resource whose Tag is a file with no Tag of
									// its own, and also a resource with no Tag.
									if (rel is null)
									{
										rel = resource.ToRelative(bestTag).ToFlattenUrl();
									}

									break;

									case ImportResourcesLocation.ExcludeResources:
									// The resource keeps only its file name and is placed directly
									// in ResourcesFolder.
									rel = new Url(
									  resource.GetFileNameAndExtension(),
									  UrlParseOptions.None,
									  UriKind.RelativeOrAbsolute);

									break;

									default:
									break;
								}

								// The target location is computed in the temporary target folder.
								// realLoc is the same path under the real project folder, and it is
								// used for the non-overwritable check and for the existence test
								// while renaming.
								IUrl newLoc = rel.ToAbsolute(loc);
								IUrl realLoc = newLoc.ToReplacedPrefix(this.Settings.TempTargetFolder, this.Settings.RealProjectFolder);

								this.ExecContext.LogStandard(
								  /* TRANSLATION: HtmlImportPreprocessor.cs: Importing {0}. */
								  StringResources.Get(36, "Importing \"{0}\""),
								  resource.ToFileSystemPath());

								// Gives the project-relative path, the form NonOverwritableFiles
								// holds.
								var logicalPath = realLoc.ToRelative(this.Settings.RealProjectFolder).ToString();

								if (this.NonOverwritableFiles is not null
								  && this.NonOverwritableFiles.ContainsNoCase(logicalPath))
								{
									var originalLoc = newLoc.Clone();

									IUrl newFullTargetResourceUrl = null;
									// A location already renamed by an earlier topic reuses that
									// name, so all topics link to the same renamed file.
									if (!this.RenamedResources.TryGetValue(originalLoc,
									  out newFullTargetResourceUrl))
									{
										// New names are generated until the matching path under
										// the real project folder is free.
										while (realLoc.DoesFileExist())
										{
											newLoc = FileSystem.Shared.GenerateUniqueUrl(newLoc,
											  new StringList(newLoc.Name, false));

											realLoc = newLoc.ToReplacedPrefix(
											  this.Settings.TempTargetFolder,
											  this.Settings.RealProjectFolder);
										}

										this.RenamedResources.Add(originalLoc,
										  (Url)newLoc.Clone());
									}
									else
									{
										newLoc = newFullTargetResourceUrl;
									}
								}

								if (this.Settings.SourceControlProvider
								  is not null && newLoc.DoesFileExist())
								{
									this.Settings.SourceControlProvider
									  .CheckOut(newLoc.ToUrlList());
								}

								try
								{
									await this.CopyResourceAsync(resource, newLoc,
									  sourceTopic, targetTopic, resources);

									// These records are written only after the copy succeeds, so a
									// resource that failed to copy is tried again for the next
									// topic that links to it.
									_ = this.mResources.AddUnique((Url)newLoc);

									if (!this.mConvertedResourceMap.ContainsKey((Url)newLoc))
									{
										this.mConvertedResourceMap.Add((Url)newLoc,
										  resource);
									}

									if (!resourceToImportMap.ContainsKey(resource))
									{
										resourceToImportMap.Add(resource, newLoc);
									}

									_ = this.mProcessedResources.AddUnique(resource);
								}
								catch (Exception ex)
								{
									var logEntry = new LogEntry(string.Format(
									  /* TRANSLATION: HtmlImportPreprocessor.cs: Unable to import resource "{0}". Error: {1}. */
									  StringResources.Get(37, "Unable to import resource, \"{0}\"." +
									  " Error: {1}"),
									  resource.GetFileNameAndExtension(),
									  ex.Message));

									this.ExecContext.LogException(logEntry);
								}
							}

							this.IncProgress2();
						}

						// Links are rewritten after every resource of this topic is placed, so
						// renames made in this loop are applied.
						this.UpdateResourceLinks(topicDoc, targetTopic,
						  targetTopic, resources, this.RenamedResources);
					}

					if (this.Settings.InsertEmptyAltText)
					{
						topicDoc.AddAltText();
					}

					// The converted HTML is turned into XML and written through GenerateFile,
					// which runs the markup validator on it first.
					var topicXml = topicDoc.ToXmlDocument();

					this.GenerateFile(topicXml, targetTopic);

					// The two maps are updated only after the file is written, so a failed topic
					// leaves no entry in them.
					this.mConvertedFilesMap.Add(targetTopic.ToUrl(), sourceTopic.ToUrl());
					this.mSourceToTargetMap.Add(sourceTopic.ToUrl(), targetTopic.ToUrl());

					targetTopic = null;
				}
				catch (ThreadUserAbortedException ex)
				{
					// An abort is rethrown so it stops the whole import, rather than being logged
					// as a failed topic by the general handler below.
					throw ex;
				}
				catch (Exception ex)
				{
					var logEntry = new LogEntry(string.Format(
					  /* TRANSLATION: HtmlImportPreprocessor.cs: Unable to convert topic "{0}". Error: {1} */
					  StringResources.Get(38, "Unable to convert topic, \"{0}\"." +
					  " Error: {1}"),
					  topic.GetFileNameAndExtension(), ex.Message));

					this.ExecContext.LogException(logEntry);
				}

				// Progress moves forward only for topics that loaded.
				this.IncProgress();
			}
		}

		// Stylesheets are rewritten again after all topics are done, because RenamedResources
		// is only complete at this point and links written during the first copy may point at
		// resources renamed later.
		if (this.StylesheetMap.Count > 0)
		{
			foreach (var pair in this.StylesheetMap)
			{
				// Each stylesheet is rewritten from its source with the now complete renamed map,
				// and the result replaces the file written during the first copy.
				var s = this.PatchStylesheetLinks(pair.Key, pair.Value,
				  this.RenamedResources);

				if (pair.Value.DoesFileExist())
				{
					FileSystem.Shared.DeleteFile(pair.Value);
				}

				if (this.Settings.KeepSourceLinks)
				{
					try
					{
						var patched = s;
						int metaStart = patched.IndexOf("/*<meta");
						if (metaStart == -1)
						{
							var node = new XmlNodeCreator("meta").Node;
							XmlNodeWrapper.SetAttribute(node, "sourceDocument", pair.Key.ToFileSystemPath());
							patched = $"/*{node.OuterXml}*/" + Environment.NewLine + patched;
						}
						else
						{
							var close = ">*/";
							var end = patched.IndexOf(close, metaStart);
							if (end > metaStart)
							{
								var originalXmlCommentString = patched.Substring(metaStart, end + close.Length - metaStart);
								var metaXml = originalXmlCommentString.Replace("/*", string.Empty).Replace("*/", string.Empty);
								var doc = new XmlDocument();
								doc.InnerXml = metaXml;
								XmlNodeWrapper.SetAttribute(doc.DocumentElement, "sourceDocument", pair.Key.ToFileSystemPath());
								var replacementXmlCommentString = $"/*{doc.OuterXml}*/";
								patched = patched.Replace(originalXmlCommentString, replacementXmlCommentString);
							}
						}
						FileSystem.Shared.TryWriteToDisk(patched, pair.Value);
					}
					catch
					{
						// If the meta comment cannot be parsed or written, the stylesheet is saved
						// without it.
						FileSystem.Shared.TryWriteToDisk(s, pair.Value);
					}
				}
				else
				{
					FileSystem.Shared.TryWriteToDisk(s, pair.Value);
				}
			}
		}

		await this.PostProcessTopicsAsync();

		return true;
	}

	/// <summary>
	/// Renames only while the target is already converted or its project-relative path is
	/// non-overwritable; a target with no conflict keeps its name.
	/// </summary>
	private void RenameTargetTopicUntilUnique(ref IUrl targetTopic,
	  ref Url relTopic)
	{
		// Rename the target until it is unique.
		while (this.mConvertedFilesMap.ContainsKey(targetTopic as Url)
		  || this.NonOverwritableFiles is not null
		  && this.NonOverwritableFiles.ContainsNoCase(
		  relTopic.ToUnescapedString()))
		{
			this.RenameTargetTopic(ref targetTopic, ref relTopic);
		}
	}

	private void RenameTargetTopic(ref IUrl targetTopic,
	  ref Url relTopic)
	{
		// The new name comes from GenerateUniqueUrl, given the current name.
		targetTopic = FileSystem.Shared.GenerateUniqueUrl(targetTopic,
		  new StringList(targetTopic.Name, false));

		// relTopic is recomputed under the real target folder relative to the real project folder,
		// so the next loop check compares a project-relative path.
		var t = this.Settings.RealTargetFolder.AddFile(targetTopic.Name);
		relTopic = t.ToRelative(this.Settings.RealProjectFolder);
	}

	/// <summary>
	/// The XML is saved to a temporary file and fixed by the markup validator, and the fixed copy
	/// is saved to the target. The old target is deleted only at that point, and both temporary
	/// files are removed at the end.
	/// </summary>
	private void GenerateFile(XmlDocument topicXml, IUrl targetTopic)
	{
		var tempUrl = Url.GenerateTemporary(targetTopic.Extension);
		XmlDocumentWrapper.Save(topicXml, tempUrl);

		// Markup Validator will do a final check to fix any
		// synthetically injected XML formatting issues.
		var markupValidator = new MarkupValidator();
		markupValidator.Settings.Formatted = false;
		markupValidator.ExecContext = this.ExecContext;
		var finalizedTopic = markupValidator.PreviewFileFix(tempUrl);

		// Saving here will preserve any correction applied
		// by the markup validator.
		var targetXmlDoc = new XmlDocument();
		// Whitespace is preserved so the saved file matches the validator's output.
		targetXmlDoc.LoadPreservingWhitespace(finalizedTopic);

		// The target, which is the source topic itself when there is no TargetFolder, is only
		// deleted once its replacement is ready.
		if (targetTopic.DoesFileExist())
		{
			FileSystem.Shared.DeleteFile(targetTopic);
		}

		XmlDocumentWrapper.Save(targetXmlDoc, targetTopic);

		FileSystem.Shared.DeleteFile(tempUrl);
		FileSystem.Shared.DeleteFile(finalizedTopic);
	}

	/// <summary>
	/// Recursively follows link elements to topic files, converts each linked file into
	/// TargetFolder at the same relative path, and records it in LinkedFiles. A link is resolved
	/// against linkingUrl, the linked file it was found in, or else against sourceUrl.
	/// </summary>
	protected void ParseHtmlFileLinks(HtmlElementNode root, IUrl sourceUrl, IUrl linkingUrl = null)
	{
		foreach (var node in root.ChildNodeCollection)
		{
			if (node is HtmlElementNode)
			{
				var el = (HtmlElementNode)node;

				// Only link elements whose href has a topic extension are followed.
				if (el.TagName == "link")
				{
					var href = el.GetAttributeValueNoCase("href");
					var link = new Url(href, UrlParseOptions.None,UriKind.RelativeOrAbsolute);

					if (!link.HasExtensionIn(FileExtensions.Topic))
					{
						continue;
					}

					var linkedUrl = new Url(linkingUrl ?? sourceUrl, link);

					if (linkedUrl is not null && linkedUrl.DoesExist())
					{
						var doc = new HtmlDocument();

						// mFilesBeingFollowed is added to before the recursion and cleared after
						// it, so a linked file that links back to one still being followed is not
						// parsed again.
						if (doc.TryLoad(linkedUrl) && this.mFilesBeingFollowed.AddUnique(linkedUrl))
						{
							var linkedHtmlEl = (doc.DocumentElement as
							  HtmlElementNode)
							  .FindElementNoCase(
							  "html", HtmlFindMethod.BreadthFirstSearch);
							var htmlHead =
							  linkedHtmlEl?.FindElementNoCase(
							  "head", HtmlFindMethod.BreadthFirstSearch);

							if (htmlHead is not null)
							{
								this.ParseHtmlFileLinks(htmlHead, sourceUrl, linkedUrl);
							}

							this.mFilesBeingFollowed.Remove(linkedUrl);
						}

						// The target keeps the linked file's path below sourceUrl, moved under
						// TargetFolder.
						var targetUrl = (Url)linkedUrl.ToReplacedPrefix(sourceUrl,
						  this.Settings.TargetFolder);

						try
						{
							var linkedDoc = new HtmlDocument();
							linkedDoc.Load(linkedUrl.Clone());

							var conv = new TopicConverter();
							conv.ConvertTopic(linkedDoc);

							var topicXml = linkedDoc.ToXmlDocument();

							this.GenerateFile(topicXml, targetUrl);

							this._linkedFiles.AddUnique(targetUrl);
						}
						catch (Exception)
						{
							this.ExecContext.LogException(new LogEntry(string.
							  Format( /* TRANSLATION: HtmlImporter.cs: Failed to import linked file: "{0}". */
							  StringResources.Get(39, "Failed to import linked file: " +
							  "\"{0}\""), linkedUrl.ToFileSystemPath())));
						}
					}
				}

				// Every element is searched below as well, with the same linking file, so link
				// elements at any depth are found.
				this.ParseHtmlFileLinks(el, sourceUrl, linkingUrl);
			}
		}
	}

	/// <summary>
	/// Returns each existing local link of the document, tagged with the file it was found in,
	/// together with the links of any stylesheet or XML file among them. Missing files are logged
	/// against the document's source and left out.
	/// </summary>
	protected virtual UrlList CollectResources(HtmlDocument doc, IUrl source)
	{
		var ret = new UrlList();

		foreach (var resource in doc.CollectLinks(CollectionMethod.SkipNone))
		{
			// Disregard links that target paragraph identifiers. This
			// happens if a pre-generated table of contents was inserted
			// into the source content.
			if (string.IsNullOrEmpty(resource.Fragment)
			  || !resource.Fragment.StartsWith("#"))
			{
				if (!resource.DoesFileExist())
				{
					var badLogEntry = new LogEntry(string.Format(
					  /* TRANSLATION: HtmlImportPreprocessor.cs: Unable to locate resource: "{0}" */
					  StringResources.Get(40, "Unable to locate resource: \"{0}\""),
					  resource.NormalizedPlainPath));

					badLogEntry.File = doc.SourceUrl.NormalizedPlainPath;

					this.ExecContext.LogException(badLogEntry);
				}
				else
				{
					// Do not add duplicates, doing so will cause
					// un-necessary re-processing of the same file. Nor is a file
					// whose links are being collected added again where it is
					// linked back to.
					if (!ret.Contains(resource) && !this.mFilesBeingFollowed.Contains(resource))
					{
						// The Tag records the file the resource was found in;
						// OrderResourcesForProcessing and the placement code walk these Tags.
						resource.Tag = source;

						if (resource.HasExtensionIn(
						  FileExtensions.StyleSheet))
						{
							ret.AppendUnique(this.CollectStyleSheetResources(resource));
						}
						else if (XmlDocumentWrapper.IsXmlFile(resource, true))
						{
							var xmlDoc = new HtmlDocument();
							xmlDoc.Load(resource);

							// The XML file is marked as being followed while its own links are
							// collected, then unmarked.
							this.mFilesBeingFollowed.Add(resource);
							ret.AppendUnique(
							  this.CollectResources(xmlDoc, resource));
							this.mFilesBeingFollowed.Remove(resource);
						}

						// The stylesheet or XML file itself is added after its own resources.
						ret.AddUnique(resource);
					}
				}
			}
		}

		return ret;
	}

	/// <summary>
	/// Returns every link of the stylesheet and, through recursion, of any stylesheet it imports,
	/// each tagged with the stylesheet that links it. The stylesheet is marked as followed during
	/// the walk so an import cycle stops.
	/// </summary>
	private UrlList CollectStyleSheetResources(Url resource)
	{
		var resources = new UrlList();
		this.mFilesBeingFollowed.Add(resource);

		using (var manager = CssLinkManager.Create(resource))
		{
			manager.Parse();

			foreach (var sref in manager.Links)
			{
				// A stylesheet that imports one of those being collected is not followed back.
				if (this.mFilesBeingFollowed.Contains(sref))
				{
					continue;
				}

				sref.Tag = resource;
				resources.AddUnique(sref);
				if (sref.HasExtensionIn(FileExtensions.StyleSheet))
				{
					resources.AppendUnique(this.CollectStyleSheetResources(sref));
				}
			}
		} // using

		this.mFilesBeingFollowed.Remove(resource);
		return resources;
	}

	/// <summary>
	/// Adds each link of the stylesheet to the given list, tagged with the stylesheet, and returns
	/// that list.
	/// </summary>
	private UrlList CollectStyleSheetResources(Url resource,
	  UrlList resources)
	{
		using var manager = CssLinkManager.Create(resource);

		manager.Parse();

		foreach (var sref in manager.Links)
		{
			sref.Tag = resource;
			resources.AddUnique(sref);
			if (!resources.Contains(sref) && sref.HasExtensionIn(FileExtensions.StyleSheet))
			{
				resources = this.CollectStyleSheetResources(sref, resources);
			}
		}

		return resources;
	}

	/// <summary>
	/// Builds levels by Tag: first the resources tagged with the source, then those tagged with a
	/// file of the level before, and so on. Each is inserted at the front, so deeper levels come
	/// first. For a topic T linking a.css that links img.png, the result is img.png, then a.css, so
	/// a file is copied before the file that links to it.
	/// </summary>
	private UrlList OrderResourcesForProcessing(UrlList resources, IUrl source)
	{
		var ret = new UrlList();

		var roots = source.ToUrlList();
		var current = new UrlList();

		while (ret.Count < resources.Count)
		{
			current.Clear();

			foreach (var resource in resources)
			{
				var parent = (IUrl)resource.Tag;

				if (roots.Contains(parent))
				{
					ret.Insert(0, resource);
					current.Add(resource);
				}
			}

			roots.Clear();
			roots.AddRange(current);
		}

		return ret;
	}

	/// <summary>
	/// By default every resource link is cut down to its file name; the resources list is not used
	/// here.
	/// </summary>
	protected virtual void MakeFileNameOnlyResourceLinks(
	  HtmlDocument doc, UrlList resources)
	{
		doc.ToFileNameOnlyLinks();
	}

	/// <summary>
	/// By default every link is made absolute against the given folder.
	/// </summary>
	protected virtual void MakeAbsoluteResourceLinks(
	  HtmlDocument doc, IUrl baseFolder)
	{
		doc.ToAbsoluteLinks(baseFolder);
	}

	/// <summary>
	/// Rewrites the document's resource links to match where ImportAsync placed the resources, then
	/// applies any renames. Links are made relative to the folder of target.
	/// </summary>
	private void UpdateResourceLinks(HtmlDocument doc, IUrl target,
	  IUrl targetTopic, UrlList resources,
	  Dictionary<IUrl, IUrl> renamedResources)
	{
		IUrl rel = null;

		if (this.Settings.ResourcesFolder is not null)
		{
			rel = this.Settings.ResourcesFolder.ToRelative(target.ToFolder());
		}

		switch (this.Settings.ImportResources)
		{
			case ImportResourcesLocation.OneResourceFolder:
			// The extension lists give the same category subfolders used when resources are
			// placed, so each link gets the same folder as its file.
			StringList imageExts = new(FileExtensions.Image, ';', false);
			StringList styleSheetExts = new(FileExtensions.StyleSheet, ';', false);
			StringList multimediaExts = new(FileExtensions.Multimedia, ';', false);
			StringList snippetExts = new(FileExtensions.Snippet, ';', false);
			StringList audioExts = new(FileExtensions.Audio, ';', false);

			var known = imageExts.Clone();
			known.AddUniqueNoCase(styleSheetExts);
			known.AddUniqueNoCase(multimediaExts);
			known.AddUniqueNoCase(snippetExts);
			known.AddUniqueNoCase(audioExts);

			var unknown = new StringList(';', false);

			// Extensions that are in no category are gathered so their links can point at the
			// resources folder itself.
			foreach (var resource in resources)
			{
				if (!resource.HasExtensionIn(known))
				{
					unknown.AddUniqueNoCase(resource.Extension);
				}
			}

			// All links are first cut down to file names and then given a folder per extension.
			// For example, with rel ../Resources/, a link to pics/logo.png becomes
			// ../Resources/Images/logo.png.
			this.MakeFileNameOnlyResourceLinks(doc, resources);
			doc.ToAbsoluteLinks(rel, unknown, true);
			doc.ToAbsoluteLinks(new Url(rel, "Images"), imageExts, true);
			doc.ToAbsoluteLinks(new Url(rel, "StyleSheets"), styleSheetExts, true);
			doc.ToAbsoluteLinks(new Url(rel, "Multimedia"), multimediaExts, true);
			doc.ToAbsoluteLinks(new Url(rel, "Snippets"), snippetExts, true);
			doc.ToAbsoluteLinks(new Url(rel, "Audio"), audioExts, true);
			break;

			case ImportResourcesLocation.SourceResourceLocation:
			IUrl resToSource = null;
			IUrl overridingSource = null;

			// The topic's Tag chain is walked to its outermost ancestor, which is then looked up
			// in mSourceToTargetMap.
			var topLevelTag = targetTopic.Tag as Url;
			var nextTag = topLevelTag;

			while (nextTag is not null)
			{
				nextTag = nextTag.Tag as Url;

				if (nextTag is not null)
				{
					topLevelTag = nextTag;
				}
			}

			if (topLevelTag is not null)
			{
				if (topLevelTag.IsFolderPath)
				{
					if (this.mSourceToTargetMap.
					  TryGetValue(topLevelTag, out Url folderTargetPlace))
					{
						resToSource = targetTopic.ToFolder();
						overridingSource = folderTargetPlace;
					}
				}
				else
				{
					if (this.mSourceToTargetMap.
					  TryGetValue(topLevelTag, out Url fileTargetPlace))
					{
						resToSource = targetTopic.ToFolder();
						overridingSource = fileTargetPlace.ToFolder();
					}
				}
			}

			if (resToSource is null)
			{
				resToSource = targetTopic.ToFolder();
			}

			if (overridingSource is null)
			{
				overridingSource = target.ToFolder();
			}

			// This is the path between the topic's own target folder and the mapped target folder;
			// when that path is empty, links are left unchanged.
			var resLocToNewResLoc = resToSource.ToRelative(overridingSource);
			if (!resLocToNewResLoc.IsEmpty)
			{
				doc.ToFlattenLinks(resLocToNewResLoc);
			}

			break;

			case ImportResourcesLocation.ExcludeResources:
			this.MakeFileNameOnlyResourceLinks(doc, resources);
			this.MakeAbsoluteResourceLinks(doc, rel);
			break;

			default:
			break;
		}

		// Renames are made relative to the target folder, so their keys match the links as just
		// written.
		if (renamedResources.Count > 0)
		{
			var r = this.MakeRelativeLinks(renamedResources,
			  target.ToFolder());
			doc.ToRenameLinks(r, false);
		}
	}


	/// <summary>
	/// Returns the stylesheet's text with its links rewritten to match where resources are placed,
	/// using the same rules as UpdateResourceLinks. The file itself is not changed here.
	/// </summary>
	private string UpdateStyleSheetLinks(IUrl source, IUrl target,
	  Dictionary<IUrl, IUrl> renamedResources)
	{
		IUrl rel = null;

		// Under SourceResourceLocation links are based on the source stylesheet's folder;
		// otherwise on the resources folder relative to the target.
		if (this.Settings.ResourcesFolder is not null
		  && this.Settings.ImportResources
		  != ImportResourcesLocation.SourceResourceLocation)
		{
			rel = this.Settings.ResourcesFolder.ToRelative(target.ToFolder());
		}
		else
		{
			rel = source.ToFolder();
		}

		using (var manager = CssLinkManager.Create(source))
		{
			// BaseUrl is set before Parse.
			manager.BaseUrl = rel;
			manager.Parse();

			switch (this.Settings.ImportResources)
			{
				case ImportResourcesLocation.OneResourceFolder:
				StringList imageExts = new(FileExtensions.Image, ';', false);
				StringList styleSheetExts = new(FileExtensions.StyleSheet, ';', false);
				StringList multimediaExts = new(FileExtensions.Multimedia, ';', false);
				StringList snippetExts = new(FileExtensions.Snippet, ';', false);
				StringList audioExts = new(FileExtensions.Audio, ';', false);

				var knownExts = imageExts.Clone();
				knownExts.AddUniqueNoCase(styleSheetExts);
				knownExts.AddUniqueNoCase(multimediaExts);
				knownExts.AddUniqueNoCase(snippetExts);
				knownExts.AddUniqueNoCase(audioExts);

				var unknownExts = new StringList(';', false);

				foreach (var urlRef in manager.Links)
				{
					if (!urlRef.HasExtensionIn(knownExts))
					{
						unknownExts.AddUniqueNoCase(urlRef.Extension);
					}
				}

				// As for topics, links are first cut down to file names, then each category gets
				// its subfolder under rel.
				manager.ToFileNameOnlyLinks();
				manager.ToAbsoluteLinks(rel, unknownExts);

				manager.BaseUrl = rel.AddFolder("Images");
				manager.ToAbsoluteLinks(manager.BaseUrl, imageExts);

				manager.BaseUrl = rel.AddFolder("StyleSheets");
				manager.ToAbsoluteLinks(manager.BaseUrl, styleSheetExts);

				manager.BaseUrl = rel.AddFolder("Multimedia");
				manager.ToAbsoluteLinks(manager.BaseUrl, multimediaExts);

				manager.BaseUrl = rel.AddFolder("Snippets");
				manager.ToAbsoluteLinks(manager.BaseUrl, snippetExts);

				manager.BaseUrl = rel.AddFolder("Audio");
				manager.ToAbsoluteLinks(manager.BaseUrl, audioExts);

				break;

				case ImportResourcesLocation.SourceResourceLocation:
				manager.ToFlattenLinks(null);
				manager.ToAbsoluteLinks(null);
				break;

				case ImportResourcesLocation.ExcludeResources:
				manager.ToFileNameOnlyLinks();
				manager.ToAbsoluteLinks(rel);
				break;

				default:
				break;
			}

			// Only renames known at this call are applied; the final pass in ImportAsync reapplies
			// the complete set.
			if (renamedResources.Count > 0)
			{
				var r = this.MakeRelativeLinks(renamedResources,
				  target.ToFolder());
				manager.RenameLinks(r);
			}


			return manager.TokenCollection.ToString();
		} // using
	}

	/// <summary>
	/// Repeats the steps of UpdateStyleSheetLinks on the source stylesheet. ImportAsync calls it
	/// once all topics are done, so the renamed map is complete.
	/// </summary>
	private string PatchStylesheetLinks(IUrl source, IUrl target,
	  Dictionary<IUrl, IUrl> renamedResources)
	{
		IUrl rel = null;

		if (this.Settings.ResourcesFolder is not null
		  && this.Settings.ImportResources
		  != ImportResourcesLocation.SourceResourceLocation)
		{
			rel = this.Settings.ResourcesFolder.ToRelative(target.ToFolder());
		}
		else
		{
			rel = source.ToFolder();
		}

		using (var manager = CssLinkManager.Create(source))
		{
			manager.BaseUrl = rel;
			manager.Parse();

			switch (this.Settings.ImportResources)
			{
				case ImportResourcesLocation.OneResourceFolder:
				StringList imageExts = new(FileExtensions.Image, ';', false);
				StringList styleSheetExts = new(FileExtensions.StyleSheet, ';', false);
				StringList multimediaExts = new(FileExtensions.Multimedia, ';', false);
				StringList snippetExts = new(FileExtensions.Snippet, ';', false);
				StringList audioExts = new(FileExtensions.Audio, ';', false);

				var knownExts = imageExts.Clone();
				knownExts.AddUniqueNoCase(styleSheetExts);
				knownExts.AddUniqueNoCase(multimediaExts);
				knownExts.AddUniqueNoCase(snippetExts);
				knownExts.AddUniqueNoCase(audioExts);

				var unknownExts = new StringList(';', false);

				foreach (var urlRef in manager.Links)
				{
					if (!urlRef.HasExtensionIn(knownExts))
					{
						unknownExts.AddUniqueNoCase(urlRef.Extension);
					}
				}

				manager.ToFileNameOnlyLinks();
				manager.ToAbsoluteLinks(rel, unknownExts);

				manager.BaseUrl = rel.AddFolder("Images");
				manager.ToAbsoluteLinks(manager.BaseUrl, imageExts);

				manager.BaseUrl = rel.AddFolder("StyleSheets");
				manager.ToAbsoluteLinks(manager.BaseUrl, styleSheetExts);

				manager.BaseUrl = rel.AddFolder("Multimedia");
				manager.ToAbsoluteLinks(manager.BaseUrl, multimediaExts);

				manager.BaseUrl = rel.AddFolder("Snippets");
				manager.ToAbsoluteLinks(manager.BaseUrl, snippetExts);

				manager.BaseUrl = rel.AddFolder("Audio");
				manager.ToAbsoluteLinks(manager.BaseUrl, audioExts);

				break;

				case ImportResourcesLocation.SourceResourceLocation:
				manager.ToFlattenLinks(null);
				manager.ToAbsoluteLinks(null);
				break;

				case ImportResourcesLocation.ExcludeResources:
				manager.ToFileNameOnlyLinks();
				manager.ToAbsoluteLinks(rel);
				break;

				default:
				break;
			}

			if (renamedResources.Count > 0)
			{
				var r = this.MakeRelativeLinks(renamedResources,
				  target.ToFolder());
				manager.RenameLinks(r);
			}


			return manager.TokenCollection.ToString();
		} // using
	}

	/// <summary>
	/// Converts both sides of each rename to paths relative to folder. For example, with folder
	/// TempTarget/Topics/, a key TempTarget/Resources/Images/a.png becomes
	/// ../Resources/Images/a.png, and its renamed value is converted the same way.
	/// </summary>
	private Dictionary<IUrl, IUrl> MakeRelativeLinks(
	  Dictionary<IUrl, IUrl> links, IUrl folder)
	{
		var ret = new Dictionary<IUrl, IUrl>();

		foreach (var link in links)
		{
			var from = new Url(link.Key.ToRelative(folder));
			var to = new Url(link.Value.ToRelative(folder));
			ret.Add(from, to);
		}

		return ret;
	}

	/// <summary>
	/// With no non-overwritable list the URL is returned unchanged. Otherwise a digit is appended
	/// to the name until the file neither exists nor is listed.
	/// </summary>
	protected override Url GetUniqueFilename(IUrl url)
	{
		Url ret = null;

		if (this.NonOverwritableFiles is null)
		{
			ret = new Url(url);
		}
		else
		{
			IUrl logicalImportedFile = new Url(
			  url.ToRelative(this.Settings.TargetFolder).ToString(),
			  UrlParseOptions.None, UriKind.RelativeOrAbsolute);

			var candidate = new Url(url);

			var number = 1;
			var rootName = logicalImportedFile.GetFileName();

			// A single trailing digit is taken as a counter and raised by one. For example,
			// topic3.htm gives root name topic and a first try of topic4.htm, while intro.htm
			// gives intro1.htm.
			if (rootName.Length > 0 &&
			  char.IsNumber(rootName[rootName.Length - 1]))
			{
				number = int.Parse(rootName.Substring(rootName.Length - 1));
				rootName = rootName.Substring(0, rootName.Length - 1);
				number++;
			}

			var contentPath = GetContentRelativePath(candidate);

			while (candidate.DoesFileExist()
			  || this.NonOverwritableFiles.ContainsNoCase(contentPath))
			{
				candidate = logicalImportedFile.ToAbsolute(this.Settings.TargetFolder);

				var newName = rootName + number.ToString() + "." +
				  logicalImportedFile.Extension;

				candidate = new Url(candidate.ToFolder(), newName);
				logicalImportedFile = candidate.ToRelative(this.Settings.TargetFolder);
				number++;
				contentPath = GetContentRelativePath(candidate);
			}

			ret = new Url(url);
			ret.SetFileName(logicalImportedFile.GetFileName());
			ret = (Url)ret.ToAbsolute(this.Settings.TargetFolder);
		}

		return ret;
	}

	/// <summary>
	/// Returns the path from "Content/" on, e.g. "a/Content/Topics/x.htm" gives
	/// "Content/Topics/x.htm", the project-relative form that NonOverwritableFiles holds. When
	/// "/Content/" is absent IndexOf returns -1, so start becomes 0 and the whole path is returned
	/// unchanged.
	/// </summary>
	private static string GetContentRelativePath(Url url)
	{
		var path = url.NormalizedPlainPath;
		var start = path.IndexOf("/Content/") + "/".Length;

		if (start <= -1 || start >= path.Length)
		{
			return path;
		}

		return path.Substring(start);
	}

	/// <summary>
	/// Asks the user through ReplaceFileDialog how to handle a target that already exists. Cancel
	/// marks the import as aborted and returns Skip; when the dialog's RepeatAction is set, the
	/// answer is kept for all later calls.
	/// </summary>
	protected ReplaceFileResult ConfirmPaste(IUrl url, IUrl target, IUrl targetProxy)
	{
		// If all remaining pastes have already been confirmed, reuse that answer.
		if (this.mAllResult != ReplaceFileResult.None)
		{
			return this.mAllResult;
		}

		using (var dlg = new ReplaceFileDialog())
		{
			dlg.Source = url;
			dlg.Target = target;
			dlg.TargetProxy = targetProxy;
			dlg.Rfs = RfsFileSystem.Create(null);

			// The dialog is owned by RefWindow when that is a Control, and by the root editor
			// otherwise.
			IWin32Window owner = this.RefWindow as Control;
			if (owner == null)
			{
				owner = this.RootEditor;
			}

			if (dlg.Run(owner) == DialogResult.Cancel)
			{
				this.UserAborted = true;
				return ReplaceFileResult.Skip;
			}

			if (dlg.RepeatAction)
			{
				this.mAllResult = dlg.Result;
			}

			return dlg.Result;
		}
	}
	#endregion

	#region Clean up
	public override void CleanUp()
	{
	}
	#endregion

	#region Attributes (Importer)
	/// <summary>
	/// Each converted topic's source URL, added as the topic loads.
	/// </summary>
	private UrlList _changedFiles = new();
	private UrlList _linkedFiles = new();
	/// <summary>
	/// Target locations of copied resources, added only after a successful copy; a resource copied
	/// once is not copied again.
	/// </summary>
	private UrlDictionary mResources = new();
	/// <summary>
	/// Queue of topics for the next round of link following; it is empty after
	/// CollectLinkedFilesAsync ends.
	/// </summary>
	private UrlList _filesToParse = new();
	/// <summary>
	/// Every topic that loaded while following links, so a topic is parsed only once.
	/// </summary>
	private UrlDictionary mCollectedFiles = new();
	private Dictionary<Url, Url> mConvertedFilesMap = new();
	#endregion

	#region Attributes (HTML Importer)
	/// <summary>
	/// Holds the answer kept from ConfirmPaste; while it is None the dialog is shown each time.
	/// </summary>
	private ReplaceFileResult mAllResult;
	/// <summary>
	/// Maps a parent folder or root topic, and each converted source topic, to its target location;
	/// UpdateResourceLinks reads it.
	/// </summary>
	protected Dictionary<Url, Url> mSourceToTargetMap = new();
	private Dictionary<Url, Url> mConvertedResourceMap = new();
	/// <summary>
	/// Source resources that copied without error, shared across all topics.
	/// </summary>
	private UrlDictionary mProcessedResources = new();
	// The XML files, stylesheets and linked topics whose links are being followed, so a file that
	// links back to one of them is not followed again.
	private UrlList mFilesBeingFollowed = new();
	#endregion
}
