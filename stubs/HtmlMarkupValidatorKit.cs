// Stand-in for TELTATRO.HtmlMarkupValidatorKit, not the real kit: checks that a file is
// well-formed XML and writes its fixed markup to a new file.
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.HtmlMarkupValidatorKit
{
	public class MarkupValidatorSettings
	{
		public bool Formatted { get; set; } = true;
	}

	public class MarkupValidator
	{
		public MarkupValidatorSettings Settings { get; } = new MarkupValidatorSettings();
		public ExecContext ExecContext { get; set; }

		/// <summary>
		/// Returns a new file holding the markup of file: as it is when it is well-formed XML, else
		/// as re-parsed HTML written as XML. Settings.Formatted indents it.
		/// </summary>
		public Url PreviewFileFix(Url file)
		{
			var document = new XmlDocument();

			try
			{
				document.Load(file.ToFileSystemPath());
			}
			catch (XmlException ex)
			{
				this.ExecContext.LogStandard("Fixing the markup of {0}: {1}", file.ToFileSystemPath(), ex.Message);
				var html = new HtmlDocument();
				html.Load(file);
				document = html.ToXmlDocument();
			}

			var fixedFile = Url.GenerateTemporary(file.Extension);

			using (var writer = XmlWriter.Create(fixedFile.ToFileSystemPath(), new XmlWriterSettings { Indent = this.Settings.Formatted }))
			{
				document.Save(writer);
			}

			return fixedFile;
		}
	}
}
