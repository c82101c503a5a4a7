/*
 * Runs whole imports through TestProject and checks the results. Each test writes source topics,
 * imports them synchronously, then reads the converted topics back as XML. It also checks the
 * importer's maps, counters and logged errors. Loose HTML is expected to come out as well-formed
 * XHTML with html, head and body, and a missing or failing source is expected to be logged while
 * the others still land.
 */
using System.IO;
using System.Linq;
using System.Text;
using TELTATRO.CoreKit;
using Xunit;

public class ConversionTests
{
	[Fact]
	public void ConvertsEachTopicToXhtmlInTheTargetFolder()
	{
		using var project = new TestProject();
		// The second p is left open and the img has no alt. With default settings the parser
		// should close it into two p elements and add neither alt nor sourceDocument.
		var one = project.Source("one.htm", "<html><head><title>One</title></head><body><p>first<p>unclosed<img src=\"x.png\"></body></html>");
		project.Source("two.htm", "<h1>Two</h1>");

		var importer = project.Import("one.htm", "two.htm");

		Assert.Equal(2, project.Topic("one.htm").SelectNodes("/html/body/p").Count);
		Assert.Null(project.Attribute("one.htm", "//img/@alt"));
		Assert.Null(project.Attribute("one.htm", "/html/@*[local-name()='sourceDocument']"));
		Assert.Equal("Two", project.Topic("two.htm").SelectSingleNode("/html/body/h1").InnerText);
		Assert.NotNull(project.Topic("two.htm").SelectSingleNode("/html/head"));
		// ConvertedFilesMap is keyed by the target Url and gives back the source Url.
		Assert.Equal(one, importer.ConvertedFilesMap[new Url(project.Target("one.htm"))].ToFileSystemPath());
		Assert.Equal(2, importer.ChangedFiles.Count);
		// One progress step per source topic. No resource is linked, so no Resources folder should
		// appear.
		Assert.Equal((2, 2), (importer.Progress, importer.ProgressMax));
		Assert.False(Directory.Exists(project.Target("Resources")));
	}

	[Fact]
	public void SecondSourceWithTheSameNameGetsAUniqueName()
	{
		using var project = new TestProject();
		project.Source("x/a.htm", "<p>x</p>");
		project.Source("y/a.htm", "<p>y</p>");

		// Both sources map to the same target name: the first keeps a.htm and the second gets 1
		// before the extension.
		project.Import("x/a.htm", "y/a.htm");

		Assert.Equal("x", project.Topic("a.htm").SelectSingleNode("//p").InnerText);
		Assert.Equal("y", project.Topic("a1.htm").SelectSingleNode("//p").InnerText);
	}

	[Fact]
	public void KeepSourceLinksAndInsertEmptyAltText()
	{
		using var project = new TestProject();
		var source = project.Source("a.htm", "<html><body><img src=\"x.png\"><img src=\"y.png\" alt=\"y\"></body></html>");
		project.Settings.KeepSourceLinks = true;
		project.Settings.InsertEmptyAltText = true;

		project.Import("a.htm");

		var html = project.Topic("a.htm").DocumentElement;
		// The attribute is looked up by namespace URI, resolved from the TorbeTra prefix declared
		// on the root element.
		Assert.Equal(source, html.GetAttribute("sourceDocument", html.GetNamespaceOfPrefix("TorbeTra")));
		Assert.Equal(new[] { "", "y" }, html.SelectNodes("//img/@alt").Cast<System.Xml.XmlNode>().Select(a => a.Value));
	}

	[Fact]
	public void LoadsEachSourceWithItsDeclaredEncoding()
	{
		using var project = new TestProject();
		var latin = Encoding.GetEncoding("iso-8859-1");
		// The é only reads back right if the meta charset is honoured. unknown.htm is written as
		// UTF-8 and names a charset that Encoding.GetEncoding cannot resolve, which should be
		// logged while the topic still converts.
		File.WriteAllBytes(project.Source("latin.htm"), latin.GetBytes("<html><head><meta charset=\"iso-8859-1\"></head><body><p>café</p></body></html>"));
		project.Source("unknown.htm", "<html><head><meta charset=\"no-such-set\"></head><body><p>naïve</p></body></html>");

		var importer = project.Import("latin.htm", "unknown.htm");

		Assert.Equal("café", project.Topic("latin.htm").SelectSingleNode("//p").InnerText);
		Assert.Equal("naïve", project.Topic("unknown.htm").SelectSingleNode("//p").InnerText);
		Assert.Contains("Unable to get file encoding for " + project.SourcePath("unknown.htm"), TestProject.Errors(importer));
	}

	[Fact]
	public void MissingOrFailingTopicsAreLoggedAndTheOthersLand()
	{
		using var project = new TestProject();
		// An attribute with an undeclared prefix cannot be written as XML, so this topic is
		// expected to fail.
		project.Source("bad.htm", "<p undeclared:attribute=\"1\">bad</p>");
		project.Source("good.htm");

		var importer = project.Import("missing.htm", "bad.htm", "good.htm");

		var errors = TestProject.Errors(importer);
		Assert.Contains("Unable to locate file: " + project.SourcePath("missing.htm"), errors);
		Assert.Contains("Unable to convert topic, \"bad.htm\"", errors);
		Assert.True(File.Exists(project.Target("good.htm")));
		Assert.False(File.Exists(project.Target("bad.htm")));
	}

	[Fact]
	public void AbortedContextStopsTheImport()
	{
		using var project = new TestProject();
		project.Source("a.htm");
		var importer = new TELTATRO.CatapultHtmlImportKit.HtmlImporter();
		// The flag is set before ImportAsync runs, so the import is expected to throw before
		// writing any topic.
		importer.ExecContext.Aborted = true;

		Assert.Throws<ThreadUserAbortedException>(() => project.Import(importer, "a.htm"));
		Assert.False(File.Exists(project.Target("a.htm")));
	}
}
