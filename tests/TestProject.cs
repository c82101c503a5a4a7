/*
 * Gives each test its own folder under the system temp path, deleted with all it holds on Dispose.
 * Sources go under src, and the target folder is project/Content with Resources below it. The
 * project folder also serves as the temporary target folder, and the path helpers return full
 * file-system paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultHtmlImportKit;
using TELTATRO.CoreKit;

/// <summary>A source folder and a project folder in a new temporary folder, and imports between them.</summary>
internal sealed class TestProject : IDisposable
{
	public TestProject()
	{
		var project = new Url(this.Root + "/project/");
		var content = project.AddFolder("Content");
		this.Settings = new HtmlImporterSettings
		{
			TargetFolder = content,
			RealTargetFolder = content,
			TempTargetFolder = project,
			RealProjectFolder = project,
			ResourcesFolder = content.AddFolder("Resources")
		};
	}

	public string Root { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	public HtmlImporterSettings Settings { get; }

	public string Source(string path, string text = "<html><body><p>text</p></body></html>")
	{
		return Write(this.SourcePath(path), text);
	}

	public string SourcePath(string path) => Path.Combine(this.Root, "src", path);

	/// <summary>
	/// When text is null only the path is returned. Otherwise the file and its folders are written
	/// first.
	/// </summary>
	public string Target(string path, string text = null)
	{
		var full = Path.Combine(this.Root, "project/Content", path);
		return text is null ? full : Write(full, text);
	}

	/// <summary>
	/// Generic so subclassed importers come back typed. Settings and sources set here replace any
	/// the caller set, and ImportAsync is waited on synchronously.
	/// </summary>
	public T Import<T>(T importer, params string[] sources) where T : HtmlImporter
	{
		importer.Settings = this.Settings;
		importer.SourceUrls = new UrlList(sources.Select(s => new Url(this.SourcePath(s))));
		importer.ImportAsync().GetAwaiter().GetResult();
		return importer;
	}

	public HtmlImporter Import(params string[] sources) => this.Import(new HtmlImporter(), sources);

	public XmlDocument Topic(string path)
	{
		var document = new XmlDocument();
		document.Load(this.Target(path));
		return document;
	}

	/// <summary>
	/// Null when the XPath matches nothing, which tests use to assert an attribute was not added.
	/// </summary>
	public string Attribute(string topic, string xpath) => this.Topic(topic).SelectSingleNode(xpath)?.Value;

	/// <summary>
	/// Joins the error entries' ToString with newlines, so an empty string means no error was
	/// logged.
	/// </summary>
	public static string Errors(HtmlImporter importer) => string.Join("\n", importer.ExecContext.Log.Where(e => e.IsError));

	public void Dispose() => Directory.Delete(this.Root, true);

	/// <summary>
	/// File.WriteAllText writes UTF-8 without a byte order mark.
	/// </summary>
	private static string Write(string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
		return path;
	}
}
