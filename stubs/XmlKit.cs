// Stand-in for TELTATRO.XmlKit, not the real kit: XML file tests, encoding detection and saving
// over System.Xml.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
	public static class XmlDocumentWrapper
	{
		public static bool IsXmlFile(IUrl url, bool mustExist)
		{
			return url.HasExtensionIn("xml;svg;xsl;xslt;xsd") && (!mustExist || url.DoesFileExist());
		}

		public static void Save(XmlDocument document, IUrl url)
		{
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			document.Save(url.ToFileSystemPath());
		}

		/// <summary>
		/// The encoding that the file's byte order mark, XML declaration or meta charset names, or
		/// null when it names none. An unknown name throws.
		/// </summary>
		public static Encoding GetEncoding(IUrl url)
		{
			var bytes = File.ReadAllBytes(url.ToFileSystemPath());

			using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.ASCII, true))
			{
				var head = reader.ReadToEnd();

				if (!Equals(reader.CurrentEncoding, Encoding.ASCII))
				{
					return reader.CurrentEncoding;
				}

				var declared = Regex.Match(head.Substring(0, System.Math.Min(head.Length, 2048)),
				  @"(?:encoding|charset)\s*=\s*[""']?([\w.:-]+)", RegexOptions.IgnoreCase);
				return declared.Success ? Encoding.GetEncoding(declared.Groups[1].Value) : null;
			}
		}
	}

	public class XmlNodeCreator
	{
		public XmlNodeCreator(string name)
		{
			this.Node = new XmlDocument().CreateElement(name);
		}

		public XmlNode Node { get; }
	}

	public static class XmlNodeWrapper
	{
		public static void SetAttribute(XmlNode node, string name, string value) => ((XmlElement)node).SetAttribute(name, value);
	}

	public static class XmlDocumentExtensions
	{
		public static void LoadPreservingWhitespace(this XmlDocument document, IUrl url)
		{
			document.PreserveWhitespace = true;
			document.Load(url.ToFileSystemPath());
		}
	}
}
