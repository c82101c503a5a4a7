// Stand-in for TELTATRO.CssKit, not the real kit: finds the @import and url() links of a
// stylesheet and rewrites them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.CssKit
{
	public class CssToken
	{
		public string Text { get; set; }
		public bool IsLink { get; set; }
	}

	public class CssTokenCollection : List<CssToken>
	{
		public override string ToString() => string.Concat(this.Select(t => t.Text));
	}

	public class CssLinkManager : IDisposable
	{
		private static readonly Regex LinkPattern = new Regex(
		  @"@import\s+(?<q>[""'])(?<u>[^""']*)\k<q>|url\(\s*(?<q>[""']?)(?<u>[^""')]*?)\k<q>\s*\)", RegexOptions.IgnoreCase);
		private readonly string text;

		private CssLinkManager(IUrl url)
		{
			this.BaseUrl = url;
			this.text = url.DoesFileExist() ? File.ReadAllText(url.ToFileSystemPath()) : string.Empty;
		}

		/// <summary>What Links are resolved against: the stylesheet itself unless set.</summary>
		public IUrl BaseUrl { get; set; }
		public CssTokenCollection TokenCollection { get; } = new CssTokenCollection();

		public IEnumerable<Url> Links => this.LinkTokens().Select(t => new Url(this.BaseUrl, t.Text)).Where(u => u.IsLocalFile).ToList();

		public static CssLinkManager Create(IUrl url) => new CssLinkManager(url);

		/// <summary>Splits the stylesheet into plain text and link tokens.</summary>
		public void Parse()
		{
			this.TokenCollection.Clear();
			var at = 0;

			foreach (Match match in LinkPattern.Matches(this.text))
			{
				var link = match.Groups["u"];
				this.TokenCollection.Add(new CssToken { Text = this.text.Substring(at, link.Index - at) });
				this.TokenCollection.Add(new CssToken { Text = link.Value, IsLink = true });
				at = link.Index + link.Length;
			}

			this.TokenCollection.Add(new CssToken { Text = this.text.Substring(at) });
		}

		public void ToFileNameOnlyLinks() => LinkRewriter.Rewrite(this.Slots(), LinkRewriter.FileNameOnly);
		public void ToAbsoluteLinks(IUrl baseFolder) => LinkRewriter.Rewrite(this.Slots(), l => LinkRewriter.Absolute(l, baseFolder, null));
		public void ToAbsoluteLinks(IUrl baseFolder, StringList extensions) => LinkRewriter.Rewrite(this.Slots(), l => LinkRewriter.Absolute(l, baseFolder, extensions));
		public void ToFlattenLinks(IUrl folder) => LinkRewriter.Rewrite(this.Slots(), l => LinkRewriter.Flatten(l, folder));
		public void RenameLinks(Dictionary<IUrl, IUrl> renames) => LinkRewriter.Rewrite(this.Slots(), l => LinkRewriter.Rename(l, renames));
		public void Dispose() => this.TokenCollection.Clear();

		private IEnumerable<CssToken> LinkTokens() => this.TokenCollection.Where(t => t.IsLink && !t.Text.StartsWith("#"));

		private IEnumerable<(Func<string> get, Action<string> set)> Slots()
		{
			return this.LinkTokens().Select(t => ((Func<string>)(() => t.Text), (Action<string>)(v => t.Text = v))).ToList();
		}
	}
}
