/*
 * Checks how stylesheets, images and XML linked from topics are copied and relinked under each
 * ImportResourcesLocation. Sources builds a shared tree: two stylesheets that import each other, a
 * background image referenced from CSS by a relative url, and one image with no file.
 */
using System.IO;
using System.Linq;
using System.Text;
using TELTATRO.CatapultHtmlImportKit;
using Xunit;

public class ResourceTests
{
	private static TestProject Sources()
	{
		var project = new TestProject();
		// missing.png has no file, so each copying layout logs exactly one error against t.htm.
		// Attribute reads only the first matching img.
		project.Source("t.htm", "<html><head><link href=\"css/s.css\" rel=\"stylesheet\"></head><body><img src=\"images/a.png\"><img src=\"missing.png\"></body></html>");
		project.Source("css/s.css", "@import \"base.css\";\nbody { background: url(../images/bg.png); }");
		project.Source("css/base.css", "@import \"s.css\";\np { color: red; }");
		project.Source("images/a.png", "a");
		project.Source("images/bg.png", "bg");
		return project;
	}

	/// <summary>
	/// After the layout come the ResourcesFolder path below the target, then the expected img src,
	/// link href and url() in the copied s.css. OneResourceFolder splits Images from StyleSheets,
	/// so bg.png becomes ../Images/bg.png; ExcludeResources puts everything in one folder, so it
	/// becomes bg.png.
	/// </summary>
	[Theory]
	[InlineData(ImportResourcesLocation.OneResourceFolder, "Resources/", "Resources/Images/a.png", "Resources/StyleSheets/s.css", "../Images/bg.png")]
	[InlineData(ImportResourcesLocation.SourceResourceLocation, "", "images/a.png", "css/s.css", "../images/bg.png")]
	[InlineData(ImportResourcesLocation.ExcludeResources, "Resources/", "Resources/a.png", "Resources/s.css", "bg.png")]
	[InlineData(ImportResourcesLocation.NoImport, "Resources/", "images/a.png", "css/s.css", "../images/bg.png")]
	public void ImportsResourcesInEachLayout(ImportResourcesLocation layout, string folder, string image, string stylesheet, string background)
	{
		using var project = Sources();
		project.Settings.ImportResources = layout;
		project.Settings.ResourcesFolder = project.Settings.TargetFolder.AddFolder(folder);

		var importer = project.Import("t.htm");

		var copied = layout != ImportResourcesLocation.NoImport;
		Assert.Equal(image, project.Attribute("t.htm", "//img/@src"));
		Assert.Equal(stylesheet, project.Attribute("t.htm", "//link/@href"));
		Assert.Equal(copied, File.Exists(project.Target(image)));
		// Four resources are a.png, s.css, base.css and bg.png. missing.png is not counted, and
		// base.css importing s.css back adds no second entry.
		Assert.Equal(copied ? 4 : 0, importer.Resources.Count);
		Assert.Equal(importer.Resources.Count, importer.ConvertedResourceMap.Count);

		if (copied)
		{
			var css = File.ReadAllText(project.Target(stylesheet));
			Assert.Contains($"url({background})", css);
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(project.Target(stylesheet)), background)));
			// The text between the first pair of double quotes is the @import target, which must
			// sit next to the copied stylesheet.
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(project.Target(stylesheet)), css.Split('"')[1])));
			Assert.Equal(project.SourcePath("t.htm"), importer.ExecContext.Log.Single(e => e.IsError).File);
		}
	}

	[Fact]
	public void StylesheetCarriesItsSourceDocument()
	{
		using var project = Sources();
		// s.css is rewritten with a comment already naming old.css. The copy should carry one such
		// comment naming its real source path, and base.css, which has none, should gain one.
		var s = project.Source("css/s.css", "/*<meta sourceDocument=\"old.css\" />*/\n@import \"base.css\";");
		project.Settings.ImportResources = ImportResourcesLocation.ExcludeResources;
		project.Settings.KeepSourceLinks = true;

		project.Import("t.htm");

		Assert.StartsWith("/*<meta sourceDocument=\"" + project.SourcePath("css/base.css") + "\" />*/", File.ReadAllText(project.Target("Resources/base.css")));
		Assert.StartsWith("/*<meta sourceDocument=\"" + s + "\" />*/\n@import \"base.css\";", File.ReadAllText(project.Target("Resources/s.css")));
	}

	[Fact]
	public void SvgIsWrittenAsUtf8AndXmlLinksAreFollowed()
	{
		using var project = new TestProject();
		project.Source("t.htm", "<img src=\"pic.svg\"><object data=\"data/list.xml\"></object>");
		// Written as UTF-16 with a byte order mark. The copy should be UTF-8 starting with EF BB
		// BF and keep the é.
		File.WriteAllText(project.Source("pic.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\">é</svg>", Encoding.Unicode);
		// list.xml and back.xml link to each other, so following XML links must stop at files
		// already taken. x.png is reached only through list.xml.
		project.Source("data/list.xml", "<list><item href=\"x.png\"></item><item href=\"back.xml\"></item></list>");
		project.Source("data/back.xml", "<list><item href=\"list.xml\"></item></list>");
		project.Source("data/x.png", "x");
		project.Settings.ImportResources = ImportResourcesLocation.OneResourceFolder;

		project.Import("t.htm");

		Assert.Equal("<svg xmlns=\"http://www.w3.org/2000/svg\">é</svg>", File.ReadAllText(project.Target("Resources/Images/pic.svg"), Encoding.UTF8));
		Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(project.Target("Resources/Images/pic.svg")).Take(3));
		Assert.True(File.Exists(project.Target("Resources/Images/x.png")));
		Assert.True(File.Exists(project.Target("Resources/back.xml")));
		// The href in the copied list.xml is rewritten relative to the Resources folder.
		Assert.Equal("Images/x.png", project.Topic("Resources/list.xml").SelectSingleNode("//item/@href").Value);
	}
}
