/*
 * Follows links between topics with ImportLinkedHtmlFiles on. Linked topics should keep their
 * folder layout under the target, their rewritten links should still resolve there, and a dead
 * link should be logged without stopping the import.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class LinkedFilesTests
{
	[Fact]
	public void ImportsLinkedTopicsWithTheirFolderStructure()
	{
		using var project = new TestProject();
		project.Source("a.htm", "<a href=\"sub/b.htm\">b</a>");
		project.Source("sub/b.htm", "<a href=\"deep/c.htm#part\">c</a>");
		project.Source("sub/deep/c.htm", "<a href=\"../../a.htm\">a</a>");
		project.Settings.ImportLinkedHtmlFiles = true;
		project.Settings.ImportResources = TELTATRO.CatapultHtmlImportKit.ImportResourcesLocation.OneResourceFolder;

		var importer = project.Import("a.htm");

		Assert.Equal("", TestProject.Errors(importer));
		Assert.Empty(importer.Resources);
		Assert.Equal(3, importer.ConvertedFilesMap.Count);
		// The fragment is cut off first, and the href is resolved against the converted topic's
		// own folder.
		Assert.True(File.Exists(Path.Combine(project.Target("sub"), project.Attribute("sub/b.htm", "//a/@href").Split('#')[0])));
		Assert.True(File.Exists(Path.Combine(project.Target("sub/deep"), project.Attribute("sub/deep/c.htm", "//a/@href"))));
	}

	/// <summary>
	/// xUnit enforces Timeout only on async tests, hence Task.Run around the synchronous import.
	/// The test fails if b's upward link to a.htm keeps the import running past 20 seconds.
	/// </summary>
	[Fact(Timeout = 20000)]
	public async Task TopicInASubfolderOfTheRootComesFirst()
	{
		using var project = new TestProject();
		project.Source("sub/b.htm", "<a href=\"../a.htm\">a</a>");
		project.Source("a.htm");
		project.Settings.ImportLinkedHtmlFiles = true;

		await Task.Run(() => project.Import("sub/b.htm"));

		Assert.True(File.Exists(project.Target("sub/b.htm")));
		Assert.True(File.Exists(project.Target("a.htm")));
	}

	[Fact]
	public void LinkToAMissingTopicIsLogged()
	{
		using var project = new TestProject();
		project.Source("a.htm", "<a href=\"gone.htm\">gone</a>");
		project.Settings.ImportLinkedHtmlFiles = true;

		var importer = project.Import("a.htm");

		Assert.Contains("Unable to locate file: " + project.SourcePath("gone.htm"), TestProject.Errors(importer));
		Assert.True(File.Exists(project.Target("a.htm")));
	}
}
