/*
 * Checks the guards around writing into the project. Source topics are backed up through the
 * editor, and existing targets are checked out through source control first. Paths listed in
 * NonOverwritableFiles are renamed rather than overwritten, and GetUniqueFilename's numbering is
 * reached through a subclass.
 */
using System.IO;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CatapultHtmlImportKit;
using TELTATRO.CommonInterfacesKit.SourceControl;
using TELTATRO.CoreKit;
using Xunit;

public class SafeguardTests
{
	[Fact]
	public void BacksUpEachSourceTopicWhenTheEditorSupportsIt()
	{
		using var project = new TestProject();
		var source = project.Source("a.htm");
		project.Settings.CreateBackups = true;
		// Backups is expected to hold the source topic, not the target.
		var importer = new HtmlImporter { RootEditor = new Editor { SupportsBackupsFolder = true } };

		project.Import(importer, "a.htm");

		Assert.Equal(new[] { source }, importer.RootEditor.Backups.Select(b => b.ToFileSystemPath()));
	}

	[Fact]
	public void ChecksOutExistingTargetsBeforeRewritingThem()
	{
		using var project = new TestProject();
		project.Source("a.htm", "<img src=\"x.png\">");
		project.Source("x.png", "new");
		// Passing text writes the file, so both targets exist before the import. ExcludeResources
		// sends the image straight into Resources.
		var topic = project.Target("a.htm", "old");
		var image = project.Target("Resources/x.png", "old");
		var provider = new RecordingProvider();
		project.Settings.SourceControlProvider = provider;
		project.Settings.ImportResources = ImportResourcesLocation.ExcludeResources;

		project.Import("a.htm");

		// The topic is checked out before the image, and the image still gets the new contents.
		Assert.Equal(new[] { topic, image }, provider.CheckedOut.Select(u => u.ToFileSystemPath()));
		Assert.Equal("new", File.ReadAllText(image));
	}

	[Fact]
	public void NonOverwritableTopicIsWrittenUnderANewName()
	{
		using var project = new TestProject();
		project.Source("a.htm");
		var kept = project.Target("a.htm", "kept");

		// The entry names the target by its path below the project folder, Content/a.htm, and
		// false is passed as the second StringList argument.
		project.Import(new HtmlImporter { NonOverwritableFiles = new StringList("Content/a.htm", false) }, "a.htm");

		Assert.Equal("kept", File.ReadAllText(kept));
		Assert.Equal("text", project.Topic("a1.htm").SelectSingleNode("//p").InnerText);
	}

	[Fact]
	public void NonOverwritableResourceIsRenamedAndItsLinksFollow()
	{
		using var project = new TestProject();
		project.Source("t.htm", "<link href=\"s.css\" rel=\"stylesheet\"><img src=\"images/a.png\">");
		project.Source("u.htm", "<img src=\"images/a.png\">");
		project.Source("s.css", "body { background: url(images/a.png); }");
		project.Source("images/a.png", "new");
		var kept = project.Target("Resources/Images/a.png", "kept");
		project.Settings.ImportResources = ImportResourcesLocation.OneResourceFolder;

		// Both topics link the same image, which should be renamed once to a1.png. Every link,
		// including the url() in the copied stylesheet, should follow the new name.
		project.Import(new HtmlImporter { NonOverwritableFiles = new StringList("Content/Resources/Images/a.png", false) }, "t.htm", "u.htm");

		Assert.Equal("kept", File.ReadAllText(kept));
		Assert.Equal("new", File.ReadAllText(project.Target("Resources/Images/a1.png")));
		Assert.Equal("Resources/Images/a1.png", project.Attribute("t.htm", "//img/@src"));
		Assert.Equal("Resources/Images/a1.png", project.Attribute("u.htm", "//img/@src"));
		Assert.Contains("url(../Images/a1.png)", File.ReadAllText(project.Target("Resources/StyleSheets/s.css")));
	}

	[Fact]
	public void GetUniqueFilenameNumbersPastFilesAndListedPaths()
	{
		using var project = new TestProject();
		var importer = new UniqueNameImporter
		{
			Settings = project.Settings,
			NonOverwritableFiles = new StringList("Content/Topic10.htm", false)
		};
		// Topic9 exists and Topic10 is listed, so numbering from the trailing 9 skips both and
		// reaches Topic11.
		project.Target("Topic9.htm", "taken");

		Assert.Equal(project.Target("Topic11.htm"), importer.UniqueName(new Url(project.Target("Topic9.htm"))).ToFileSystemPath());
	}

	private sealed class RecordingProvider : ISourceControlProvider
	{
		public UrlList CheckedOut { get; } = new UrlList();

		/// <summary>
		/// Only records each batch, in call order.
		/// </summary>
		public void CheckOut(UrlList files) => this.CheckedOut.AddRange(files);
	}

	private sealed class UniqueNameImporter : HtmlImporter
	{
		public Url UniqueName(IUrl url) => this.GetUniqueFilename(url);
	}
}
