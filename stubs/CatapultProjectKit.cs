// Stand-in for TELTATRO.CatapultProjectKit, not the real kit: the importer base class that the
// host drives, and the project's file extension lists.
using System.Threading.Tasks;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultProjectKit
{
	public abstract class ImporterBase
	{
		public IUrlList SourceUrls { get; set; } = new UrlList();
		public ExecContext ExecContext { get; set; } = new ExecContext();

		/// <summary>Project-relative paths ("Content/a.htm") that an import must not overwrite.</summary>
		public StringList NonOverwritableFiles { get; set; }

		public bool UserAborted { get; set; }
		public int Progress { get; private set; }
		public int ProgressMax { get; private set; }
		public int Progress2 { get; private set; }
		public int Progress2Max { get; private set; }

		public abstract Task<bool> ImportAsync();

		public virtual void CleanUp()
		{
			this.SetProgress(0, 0);
			this.SetProgress2(0, 0);
		}

		protected void SetProgress(int position, int max)
		{
			this.Progress = position;
			this.ProgressMax = max;
		}

		protected void SetProgress(int position) => this.Progress = position;

		protected void SetProgress2(int position, int max)
		{
			this.Progress2 = position;
			this.Progress2Max = max;
		}

		protected void IncProgress() => this.Progress++;
		protected void IncProgress2() => this.Progress2++;

		/// <summary>The url itself when nothing is there yet, else a numbered free name beside it.</summary>
		protected virtual Url GetUniqueFilename(IUrl url)
		{
			return url.DoesExist() ? FileSystem.Shared.GenerateUniqueUrl(url, new StringList(url.Name, false)).ToUrl() : new Url(url);
		}
	}

	/// <summary>File extensions by kind, ';'-separated.</summary>
	public static class FileExtensions
	{
		public const string Topic = "htm;html;xhtml";
		public const string StyleSheet = "css";
		public const string Image = "png;jpg;jpeg;gif;bmp;svg;ico;tif;tiff;webp";
		public const string Multimedia = "mp4;webm;avi;mov;wmv;swf";
		public const string Snippet = "snp";
		public const string Audio = "mp3;wav;ogg;wma";
	}
}
