using System.Linq;
using HtmlAgilityPack;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultHtmlImportKit
{
	/// <summary>
	/// Turns a loaded HTML document into a topic: an html root with a head and a body, declaring
	/// the TorbeTra prefix of the attributes that the importer adds.
	/// </summary>
	public class TopicConverter
	{
		private const string TorbeTraNamespace = "urn:TorbeTra";

		private static readonly string[] HeadElements = { "title", "meta", "link", "style", "base" };

		public ExecContext ExecContext { get; set; }

		public void ConvertTopic(HtmlDocument topicDoc)
		{
			var documentNode = topicDoc.DocumentElement.Node;
			var document = documentNode.OwnerDocument;
			var html = documentNode.Descendants("html").FirstOrDefault();

			if (html is null)
			{
				html = document.CreateElement("html");
				documentNode.AppendChild(html);
			}

			var head = html.Element("head") ?? html.PrependChild(document.CreateElement("head"));
			var body = html.Element("body") ?? html.AppendChild(document.CreateElement("body"));

			// Whatever stands beside head and body, in html or outside it, moves into them.
			foreach (var node in html.ChildNodes.Concat(documentNode.ChildNodes).ToList())
			{
				if (node != head && node != body && node != html && node.NodeType != HtmlNodeType.Comment
				  && (node.NodeType == HtmlNodeType.Element || node.InnerText.Trim().Length > 0))
				{
					node.Remove();
					_ = (HeadElements.Contains(node.Name) ? head : body).AppendChild(node);
				}
			}

			html.SetAttributeValue("xmlns:TorbeTra", TorbeTraNamespace);
		}
	}
}
