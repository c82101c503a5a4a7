/*
 * Reaches protected HtmlImporter members through a private subclass. ParseHtmlFileLinks is run on
 * a loaded head, and ConfirmPaste is driven through its replace-file dialog. The dialog is
 * answered from Application.Idle, which is raised while the modal dialog pumps messages. Each
 * handler is attached before Confirm and detached in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CatapultHtmlImportKit;
using TELTATRO.CoreKit;
using TELTATRO.FileBrowserKit;
using Xunit;

public class DerivedImporterTests
{
	[Fact]
	public void ParseHtmlFileLinksConvertsTopicsLinkedFromTheHead()
	{
		using var project = new TestProject();
		// Only .htm links are expected in LinkedFiles, in order, with b's link to c followed
		// before bare.htm. s.css is skipped, bad.htm is logged, and the cycle between b and c must
		// not repeat an entry.
		var source = new Url(project.Source("a.htm", "<html><head><link href=\"sub/b.htm\"><link href=\"bad.htm\"><link href=\"s.css\"><link href=\"bare.htm\"></head></html>"));
		project.Source("sub/b.htm", "<html><head><link href=\"c.htm\"></head><body>b</body></html>");
		project.Source("sub/c.htm", "<html><head><link href=\"b.htm\"></head><body>c</body></html>");
		project.Source("bare.htm", "<p>bare</p>");
		project.Source("bad.htm", "<html><head></head><body undeclared:attribute=\"1\"></body></html>");
		var importer = new LinkImporter { Settings = project.Settings };

		importer.Parse(source);

		Assert.Equal(new[] { "sub/b.htm", "sub/c.htm", "bare.htm" }.Select(p => project.Target(p)), importer.LinkedFiles.Select(u => u.ToFileSystemPath()));
		Assert.Equal("b", project.Topic("sub/b.htm").SelectSingleNode("/html/body").InnerText);
		Assert.Contains("Failed to import linked file: \"" + project.SourcePath("bad.htm") + "\"", TestProject.Errors(importer));
	}

	[Fact]
	public void ConfirmPasteRemembersARepeatedChoice()
	{
		var importer = new LinkImporter { RootEditor = new Editor() };
		var shown = 0;
		EventHandler answer = (sender, e) => Answer(ref shown, "Skip", true);
		Application.Idle += answer;

		try
		{
			// Both calls give Skip but shown ends at 1: ticking Repeat on the first dialog makes
			// the second call reuse the answer without a dialog.
			Assert.Equal(ReplaceFileResult.Skip, importer.Confirm());
			Assert.Equal(ReplaceFileResult.Skip, importer.Confirm());
		}
		finally
		{
			Application.Idle -= answer;
		}

		Assert.Equal(1, shown);
		Assert.False(importer.UserAborted);
	}

	[Fact]
	public void ConfirmPasteCancelAbortsAndSkips()
	{
		using var owner = new Form();
		var importer = new LinkImporter { RefWindow = owner };
		var shown = 0;
		EventHandler answer = (sender, e) => Answer(ref shown, "Cancel", false);
		Application.Idle += answer;

		try
		{
			// Cancel is expected to return Skip and set UserAborted. RefWindow is used as the
			// owner here instead of RootEditor.
			Assert.Equal(ReplaceFileResult.Skip, importer.Confirm());
		}
		finally
		{
			Application.Idle -= answer;
		}

		Assert.True(importer.UserAborted);
		Assert.Equal(1, shown);
	}

	private static void Answer(ref int shown, string button, bool repeat)
	{
		// Only a visible dialog is answered, so Idle events raised before it opens do nothing.
		var dialog = Application.OpenForms.OfType<ReplaceFileDialog>().FirstOrDefault(d => d.Visible);

		if (dialog is not null)
		{
			shown++;
			((CheckBox)dialog.Controls.Find("Repeat", true)[0]).Checked = repeat;
			((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
		}
	}

	private sealed class LinkImporter : HtmlImporter
	{
		public void Parse(IUrl source)
		{
			var document = new TELTATRO.HtmlKit.HtmlDocument();
			document.Load(source);
			this.ParseHtmlFileLinks(document.DocumentElement, source);
		}

		/// <summary>
		/// Neither path needs to exist; the last argument is passed as null.
		/// </summary>
		public ReplaceFileResult Confirm() => this.ConfirmPaste(new Url("/src/a.htm"), new Url("/target/a.htm"), null);
	}
}
