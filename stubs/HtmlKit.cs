// Stand-in for TELTATRO.HtmlKit, not the real kit: an HTML document parsed by the HtmlAgilityPack
// package, its element nodes, and the link operations that the import kit calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using HtmlAgilityPack;
using TELTATRO.CoreKit;

namespace TELTATRO.HtmlKit
{
	/// <summary>
	/// How CollectLinks reports the resource references of a page: SkipBookmarks, each file once;
	/// SkipNone, every reference as it stands, links within the page too.
	/// </summary>
	public enum CollectionMethod
	{
		SkipBookmarks,
		SkipNone
	}

	public enum HtmlFindMethod
	{
		BreadthFirstSearch
	}

	public class HtmlDocument
	{
		private static readonly string[] LinkAttributes = { "href", "src", "data", "xlink:href" };
		private static readonly Regex XmlName = new Regex(@"^[A-Za-z_][\w.-]*(:[A-Za-z_][\w.-]*)?$");
		private readonly HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
		private bool isXml;

		public IUrl SourceUrl { get; private set; }
		public HtmlElementNode DocumentElement => new HtmlElementNode(this.document.DocumentNode);

		public void Load(IUrl url) => this.Load(url, null);

		public void Load(IUrl url, Encoding encoding)
		{
			if (encoding is null)
			{
				this.document.Load(url.ToFileSystemPath());
			}
			else
			{
				this.document.Load(url.ToFileSystemPath(), encoding);
			}

			this.SourceUrl = url;
			this.isXml = this.document.Text.TrimStart().StartsWith("<?xml");
		}

		public bool TryLoad(IUrl url)
		{
			try
			{
				this.Load(url);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>The local files that the page's hyperlinks and resource references lead to, each once.</summary>
		public UrlList CollectLinks() => this.CollectLinks(this.Links(true), CollectionMethod.SkipBookmarks);

		/// <summary>The local resource references of the page (not its a and area hyperlinks), resolved against SourceUrl.</summary>
		public UrlList CollectLinks(CollectionMethod method) => this.CollectLinks(this.Links(), method);

		private UrlList CollectLinks(IEnumerable<(Func<string> get, Action<string> set)> links, CollectionMethod method)
		{
			var ret = new UrlList();

			foreach (var (get, _) in links)
			{
				var value = get();
				var link = new Url(this.SourceUrl, value);

				if (method == CollectionMethod.SkipNone ? link.IsLocalFile || value.StartsWith("#") : link.IsLocalFile && !ret.Contains(link))
				{
					ret.Add(link);
				}
			}

			return ret;
		}

		public void AddAltText()
		{
			foreach (var image in this.document.DocumentNode.Descendants("img").Where(n => n.Attributes["alt"] is null))
			{
				image.SetAttributeValue("alt", string.Empty);
			}
		}

		public void ToFileNameOnlyLinks() => LinkRewriter.Rewrite(this.Links(), LinkRewriter.FileNameOnly);
		public void ToAbsoluteLinks(IUrl baseFolder) => LinkRewriter.Rewrite(this.Links(), l => LinkRewriter.Absolute(l, baseFolder, null));

		/// <summary>Rebases the links with one of extensions; relativeOnly leaves rooted links alone, else they keep only their name.</summary>
		public void ToAbsoluteLinks(IUrl baseFolder, StringList extensions, bool relativeOnly)
		{
			LinkRewriter.Rewrite(this.Links(), l => LinkRewriter.Absolute(relativeOnly || !l.IsRooted ? l : new Url(l.Name + l.Fragment), baseFolder, extensions));
		}

		public void ToFlattenLinks(IUrl folder) => LinkRewriter.Rewrite(this.Links(), l => LinkRewriter.Flatten(l, folder));

		/// <summary>Replaces each link that is a key of renames; resolved compares the links resolved against SourceUrl.</summary>
		public void ToRenameLinks(Dictionary<IUrl, IUrl> renames, bool resolved)
		{
			LinkRewriter.Rewrite(this.Links(), l => LinkRewriter.Rename(resolved ? new Url(this.SourceUrl, l.ToString()) : l, renames));
		}

		/// <summary>The document as XML: tags lower case unless the source is XML, entities decoded.</summary>
		public XmlDocument ToXmlDocument()
		{
			var xml = new StringBuilder();

			foreach (var node in this.document.DocumentNode.ChildNodes)
			{
				this.WriteXml(node, xml);
			}

			var ret = new XmlDocument();
			ret.LoadXml(xml.ToString());
			return ret;
		}

		/// <summary>The link attributes of the page; those of a and area hyperlinks only when asked for.</summary>
		private IEnumerable<(Func<string> get, Action<string> set)> Links(bool hyperlinks = false)
		{
			return this.document.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element && (hyperlinks || n.Name is not "a" and not "area"))
			  .SelectMany(n => n.Attributes).Where(a => LinkAttributes.Contains(a.Name) && a.Value.Trim().Length > 0)
			  .Select(a => ((Func<string>)(() => HtmlEntity.DeEntitize(a.Value).Trim()), (Action<string>)(v => a.Value = v)))
			  .ToList();
		}

		private void WriteXml(HtmlNode node, StringBuilder xml)
		{
			if (node.NodeType == HtmlNodeType.Element)
			{
				var name = this.isXml ? node.OriginalName : node.Name;
				var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				xml.Append('<').Append(name);

				foreach (var attribute in node.Attributes.Where(a => XmlName.IsMatch(a.OriginalName) && written.Add(a.OriginalName)))
				{
					xml.Append(' ').Append(attribute.OriginalName).Append("=\"").Append(SecurityElement.Escape(HtmlEntity.DeEntitize(attribute.Value))).Append('"');
				}

				if (!node.HasChildNodes && (this.isXml || HtmlNode.IsEmptyElement(node.Name)))
				{
					xml.Append("/>");
					return;
				}

				xml.Append('>');

				foreach (var child in node.ChildNodes)
				{
					this.WriteXml(child, xml);
				}

				xml.Append("</").Append(name).Append('>');
			}
			else if (node.NodeType == HtmlNodeType.Text && node.ParentNode.NodeType != HtmlNodeType.Document)
			{
				var text = ((HtmlTextNode)node).Text;
				var raw = node.ParentNode.Name is "script" or "style";
				xml.Append(SecurityElement.Escape(raw ? text : HtmlEntity.DeEntitize(text)));
			}
			else if (node is HtmlCommentNode comment && comment.Comment.StartsWith("<!--") && comment.Comment.EndsWith("-->")
			  && !comment.Comment.Substring(4, comment.Comment.Length - 7).Contains("--"))
			{
				xml.Append(comment.Comment);
			}
		}
	}

	public class HtmlElementNode
	{
		public HtmlElementNode(HtmlNode node)
		{
			this.Node = node;
		}

		/// <summary>The parsed node, for code that reshapes the document.</summary>
		public HtmlNode Node { get; }
		public string TagName => this.Node.Name;

		/// <summary>The child nodes: an HtmlElementNode for each element, the parsed node for any other.</summary>
		public IEnumerable<object> ChildNodeCollection => this.Node.ChildNodes.Select(n => n.NodeType == HtmlNodeType.Element ? new HtmlElementNode(n) : (object)n).ToList();

		public HtmlElementNode FindElementNoCase(string name, HtmlFindMethod method)
		{
			var queue = new Queue<HtmlNode>(this.Node.ChildNodes);

			while (queue.Count > 0)
			{
				var node = queue.Dequeue();

				if (node.NodeType == HtmlNodeType.Element && string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					return new HtmlElementNode(node);
				}

				foreach (var child in node.ChildNodes)
				{
					queue.Enqueue(child);
				}
			}

			return null;
		}

		public string GetAttributeValueNoCase(string name) => this.Node.Attributes[name.ToLowerInvariant()]?.Value;
		public HtmlAttribute SetAttributeValueNoCase(string name, string value) => this.Node.SetAttributeValue(name, value);
	}

	/// <summary>The link rewriting shared by the HTML and CSS stand-ins. A rule returns null to leave a link.</summary>
	internal static class LinkRewriter
	{
		internal static void Rewrite(IEnumerable<(Func<string> get, Action<string> set)> links, Func<Url, string> rule)
		{
			foreach (var (get, set) in links)
			{
				var link = new Url(get());
				var value = link.IsLocalFile ? rule(link) : null;

				if (value is not null)
				{
					set(value);
				}
			}
		}

		internal static string FileNameOnly(Url link) => link.Name + link.Fragment;

		internal static string Absolute(Url link, IUrl baseFolder, StringList extensions)
		{
			return baseFolder is null || extensions is not null && !link.HasExtensionIn(extensions) ? null : link.ToAbsolute(baseFolder).ToString();
		}

		/// <summary>Re-expresses a relative link from folder after dropping the part that climbs above folder's start.</summary>
		internal static string Flatten(Url link, IUrl folder)
		{
			return folder is null || link.IsRooted ? null : link.ToAbsolute(folder).ToFlattenUrl().ToRelative(folder).ToString();
		}

		internal static string Rename(Url link, Dictionary<IUrl, IUrl> renames)
		{
			return renames.TryGetValue(link, out var target) ? target.ToString() + link.Fragment : null;
		}
	}
}
