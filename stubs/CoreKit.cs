// Stand-in for TELTATRO.CoreKit, not the real kit: URLs held as '/'-separated text with the path
// operations, lists, strings, file system and execution context that the import kit calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
	public enum UrlParseOptions
	{
		None
	}

	public interface IUrl
	{
		object Tag { get; set; }
		string Name { get; }
		string Extension { get; }
		string Fragment { get; }
		bool IsEmpty { get; }
		bool IsFolderPath { get; }
		bool IsLocalFile { get; }
		string NormalizedPlainPath { get; }
		bool DoesFileExist();
		bool DoesExist();
		bool HasExtensionIn(string extensions);
		bool HasExtensionIn(StringList extensions);
		Url Clone();
		Url ToUrl();
		UrlList ToUrlList();
		Url ToFolder();
		Url AddFile(string name);
		Url AddFolder(string name);
		Url ToRelative(IUrl baseUrl);
		Url ToRelativeFile(IUrl baseUrl);
		Url ToAbsolute(IUrl baseFolder);
		Url ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix);
		Url ToFlattenUrl();
		Url ToNormalizedPlainPath();
		bool EqualsNormalizedPlain(IUrl other);
		string ToFileSystemPath();
		string ToUnescapedString();
		string GetFileName();
		string GetFileNameAndExtension();
		void SetFileName(string name);
	}

	/// <summary>
	/// A path or link. A folder path ends with '/', or is marked as one by ToFolder and AddFolder.
	/// Two Urls are equal when their normalized plain paths are.
	/// </summary>
	public class Url : IUrl
	{
		private static readonly Regex Scheme = new Regex("^[a-zA-Z][a-zA-Z0-9+.-]+:");
		private string path;
		private bool folder;

		public Url(string url)
		  : this(url, UrlParseOptions.None, UriKind.RelativeOrAbsolute)
		{
		}

		public Url(string url, UrlParseOptions options, UriKind kind)
		{
			url = (url ?? string.Empty).Replace('\\', '/');
			var hash = url.IndexOf('#');
			this.path = hash < 0 ? url : url.Substring(0, hash);
			this.Fragment = hash < 0 ? string.Empty : url.Substring(hash);
		}

		public Url(IUrl url)
		  : this(url.ToString())
		{
			this.folder = ((Url)url).folder;
			this.Tag = url.Tag;
		}

		public Url(IUrl baseUrl, IUrl relative)
		  : this(baseUrl, relative.ToString())
		{
			this.folder = ((Url)relative).folder;
		}

		/// <summary>Resolves relative against baseUrl, or against its folder when it is a file.</summary>
		public Url(IUrl baseUrl, string relative)
		  : this(relative)
		{
			if (baseUrl is not null && !this.IsRooted && this.path.Length > 0)
			{
				this.path = Normalize(Join(FolderOf(baseUrl), this.path));
			}
		}

		public object Tag { get; set; }
		public string Fragment { get; }
		public string Name => this.path.Substring(this.path.LastIndexOf('/') + 1);
		public string Extension => this.Name.Contains('.') ? this.Name.Substring(this.Name.LastIndexOf('.') + 1) : string.Empty;
		public bool IsEmpty => this.path.Length == 0 && this.Fragment.Length == 0;
		public bool IsFolderPath => this.folder || this.path.EndsWith("/") || this.path.StartsWith("/") && Directory.Exists(this.ToFileSystemPath());
		public bool IsLocalFile => this.path.Length > 0 && !Scheme.IsMatch(this.path);
		internal bool IsRooted => this.path.StartsWith("/") || Scheme.IsMatch(this.path);

		public string NormalizedPlainPath
		{
			get
			{
				var plain = Uri.UnescapeDataString(Normalize(this.path));
				return plain.Length > 1 ? plain.TrimEnd('/') : plain;
			}
		}

		public static Url GenerateTemporary(string extension)
		{
			return new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension));
		}

		public bool DoesFileExist() => this.IsLocalFile && File.Exists(this.ToFileSystemPath());
		public bool DoesExist() => this.DoesFileExist() || this.IsLocalFile && Directory.Exists(this.ToFileSystemPath());
		public bool HasExtensionIn(string extensions) => this.HasExtensionIn(new StringList(extensions, ';', false));
		public bool HasExtensionIn(StringList extensions) => this.Extension.Length > 0 && extensions.ContainsNoCase(this.Extension);
		public Url Clone() => new Url(this);
		public Url ToUrl() => this;
		public UrlList ToUrlList() => new UrlList { this };

		/// <summary>
		/// The folder holding the last segment: "a/b.htm" gives "a", "/src/" gives "/src" and "a"
		/// gives the empty Url, so repeated calls walk up a relative path until it is empty.
		/// </summary>
		public Url ToFolder()
		{
			var slash = this.path.LastIndexOf('/');
			return new Url(slash < 0 ? string.Empty : slash == 0 ? "/" : this.path.Substring(0, slash)) { folder = true };
		}

		public Url AddFile(string name) => new Url(Join(this.path, name));
		public Url AddFolder(string name) => new Url(Join(this.path, name)) { folder = true };

		/// <summary>This path relative to baseUrl, or to its folder when baseUrl is a file.</summary>
		public Url ToRelative(IUrl baseUrl)
		{
			if (baseUrl is null)
			{
				return this.Clone();
			}

			var from = Segments(FolderOf(baseUrl));
			var to = Segments(this.path);
			var same = 0;

			while (same < from.Length && same < to.Length && from[same] == to[same])
			{
				same++;
			}

			var rel = string.Join("/", Enumerable.Repeat("..", from.Length - same).Concat(to.Skip(same)));
			var isFolder = this.IsFolderPath;
			return new Url(rel + (isFolder && rel.Length > 0 ? "/" : string.Empty) + this.Fragment) { folder = isFolder };
		}

		public Url ToRelativeFile(IUrl baseUrl) => this.ToRelative(baseUrl);

		public Url ToAbsolute(IUrl baseFolder)
		{
			if (baseFolder is null || this.IsRooted)
			{
				return this.Clone();
			}

			return new Url(Normalize(Join(((Url)baseFolder).path, this.path)) + this.Fragment) { folder = this.folder };
		}

		/// <summary>Moves a path under the folder of oldPrefix to the same place under newPrefix.</summary>
		public Url ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix)
		{
			var prefix = oldPrefix is null ? null : Normalize(FolderOf(oldPrefix)).TrimEnd('/') + "/";
			var own = Normalize(this.path);

			if (newPrefix is null || !own.StartsWith(prefix))
			{
				return this.Clone();
			}

			return new Url(Join(((Url)newPrefix).path, own.Substring(prefix.Length)) + this.Fragment);
		}

		/// <summary>Resolves "." and ".." segments and drops the ".." that would climb above the start.</summary>
		public Url ToFlattenUrl()
		{
			var flat = Normalize(this.path);

			while (flat.StartsWith("../"))
			{
				flat = flat.Substring(3);
			}

			return new Url(flat + this.Fragment);
		}

		public Url ToNormalizedPlainPath() => new Url(this.NormalizedPlainPath);
		public bool EqualsNormalizedPlain(IUrl other) => other is not null && this.NormalizedPlainPath == other.NormalizedPlainPath;
		public string ToFileSystemPath() => Uri.UnescapeDataString(this.path);
		public string ToUnescapedString() => Uri.UnescapeDataString(this.ToString());
		public string GetFileName() => Path.GetFileNameWithoutExtension(this.Name);
		public string GetFileNameAndExtension() => this.Name;

		/// <summary>Renames the file, keeping its folder and extension.</summary>
		public void SetFileName(string name)
		{
			var extension = this.Extension.Length > 0 ? "." + this.Extension : string.Empty;
			this.path = this.path.Substring(0, this.path.Length - this.Name.Length) + name + extension;
		}

		public override bool Equals(object obj) => obj is IUrl other && this.EqualsNormalizedPlain(other);
		public override int GetHashCode() => this.NormalizedPlainPath.GetHashCode();
		public override string ToString() => this.path + this.Fragment;

		private static string FolderOf(IUrl url) => url.IsFolderPath ? ((Url)url).path : url.ToFolder().path;
		private static string Join(string folder, string name) => folder.Length == 0 ? name : folder.TrimEnd('/') + "/" + name;
		private static string[] Segments(string path) => Normalize(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

		private static string Normalize(string path)
		{
			if (Scheme.IsMatch(path))
			{
				return path;
			}

			var rooted = path.StartsWith("/");
			var parts = new List<string>();

			foreach (var part in path.Split('/'))
			{
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
				{
					parts.RemoveAt(parts.Count - 1);
				}
				else if (part.Length > 0 && part != "." && (part != ".." || !rooted))
				{
					parts.Add(part);
				}
			}

			var ret = (rooted ? "/" : string.Empty) + string.Join("/", parts);
			return path.EndsWith("/") && parts.Count > 0 ? ret + "/" : ret;
		}
	}

	public interface IUrlList : IEnumerable<Url>
	{
		int Count { get; }
		Url ComputeCommonParentFolder();
	}

	public class UrlList : List<Url>, IUrlList
	{
		public UrlList()
		{
		}

		public UrlList(IEnumerable<Url> urls)
		  : base(urls)
		{
		}

		public bool Contains(IUrl url) => base.Contains(url as Url);

		public bool AddUnique(Url url)
		{
			if (this.Contains(url))
			{
				return false;
			}

			this.Add(url);
			return true;
		}

		public void AppendUnique(IEnumerable<Url> urls)
		{
			foreach (var url in urls)
			{
				this.AddUnique(url);
			}
		}

		/// <summary>The deepest folder holding every Url of the list, or null for an empty list.</summary>
		public Url ComputeCommonParentFolder()
		{
			string[] common = null;

			foreach (var url in this)
			{
				var parts = url.ToFolder().NormalizedPlainPath.Split('/');
				common = common is null ? parts : common.Zip(parts, (a, b) => a == b ? a : null).TakeWhile(s => s is not null).ToArray();
			}

			return common is null ? null : new Url(string.Join("/", common) + "/");
		}
	}

	/// <summary>An ordered set of Urls.</summary>
	public class UrlDictionary : IEnumerable<Url>
	{
		private readonly List<Url> urls = new();
		private readonly HashSet<Url> set = new();

		public bool AddUnique(Url url)
		{
			if (!this.set.Add(url))
			{
				return false;
			}

			this.urls.Add(url);
			return true;
		}

		public bool Contains(IUrl url) => this.set.Contains(url as Url);
		public IEnumerator<Url> GetEnumerator() => this.urls.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
	}

	public class StringList : List<string>
	{
		private readonly char separator;
		private readonly bool allowDuplicates;

		public StringList(char separator, bool allowDuplicates)
		{
			this.separator = separator;
			this.allowDuplicates = allowDuplicates;
		}

		public StringList(string list, char separator, bool allowDuplicates)
		  : this(separator, allowDuplicates)
		{
			foreach (var item in (list ?? string.Empty).Split(separator).Where(s => s.Length > 0))
			{
				this.AddItem(item);
			}
		}

		public StringList(string item, bool allowDuplicates)
		  : this(';', allowDuplicates)
		{
			this.AddItem(item);
		}

		public StringList Clone()
		{
			var ret = new StringList(this.separator, this.allowDuplicates);
			ret.AddRange(this);
			return ret;
		}

		public bool ContainsNoCase(string item) => this.Any(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase));

		public void AddUniqueNoCase(string item)
		{
			if (!this.ContainsNoCase(item))
			{
				this.Add(item);
			}
		}

		public void AddUniqueNoCase(StringList items) => items.ForEach(this.AddUniqueNoCase);

		private void AddItem(string item)
		{
			if (this.allowDuplicates)
			{
				this.Add(item);
			}
			else
			{
				this.AddUniqueNoCase(item);
			}
		}
	}

	/// <summary>
	/// Resolves a kit's strings. The stand-in holds no translated resource tables, so each lookup
	/// gives the text that the caller passes as its default.
	/// </summary>
	public abstract class StringManager
	{
		public static string Get(Type type, int id, string s) => s;
		public static string Get(StringList languages, Type type, int id, string s) => s;
		public static string GetSL(Type type, int id, string s) => s;
	}

	public enum DeleteOldAction
	{
		False,
		True
	}

	public enum ReadOnlyAction
	{
		False,
		True
	}

	public class FileSystem
	{
		public static FileSystem Shared { get; } = new FileSystem();

		public void DeleteFile(IUrl url)
		{
			File.SetAttributes(url.ToFileSystemPath(), FileAttributes.Normal);
			File.Delete(url.ToFileSystemPath());
		}

		public bool TryWriteToDisk(string text, IUrl target) => TryWrite(target, () => File.WriteAllText(target.ToFileSystemPath(), text));

		/// <summary>Writes the text of source to target in the given encoding.</summary>
		public bool TryWriteToDisk(IUrl source, IUrl target, Encoding encoding)
		{
			return TryWrite(target, () => File.WriteAllText(target.ToFileSystemPath(), File.ReadAllText(source.ToFileSystemPath()), encoding));
		}

		public void CopyFile(IUrl source, IUrl target, DeleteOldAction deleteOld, ReadOnlyAction readOnly)
		{
			Directory.CreateDirectory(target.ToFolder().ToFileSystemPath());

			if (deleteOld == DeleteOldAction.True && target.DoesFileExist())
			{
				if (readOnly == ReadOnlyAction.True)
				{
					File.SetAttributes(target.ToFileSystemPath(), FileAttributes.Normal);
				}

				File.Delete(target.ToFileSystemPath());
			}

			File.Copy(source.ToFileSystemPath(), target.ToFileSystemPath());
		}

		/// <summary>Numbers the name (a.htm, a1.htm, a2.htm...) until nothing on disk or in taken has it.</summary>
		public IUrl GenerateUniqueUrl(IUrl url, StringList taken)
		{
			var extension = url.Extension.Length > 0 ? "." + url.Extension : string.Empty;

			for (var number = 1; ; number++)
			{
				var candidate = url.ToFolder().AddFile(url.GetFileName() + number + extension);

				if (!candidate.DoesExist() && !taken.ContainsNoCase(candidate.Name))
				{
					return candidate;
				}
			}
		}

		private static bool TryWrite(IUrl target, Action write)
		{
			try
			{
				Directory.CreateDirectory(target.ToFolder().ToFileSystemPath());
				write();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>The log of a running job and the flag that aborts it.</summary>
	public class ExecContext
	{
		public List<LogEntry> Log { get; } = new();
		public bool Aborted { get; set; }

		public void LogStandard(string format, params object[] args) => this.Log.Add(new LogEntry(string.Format(format, args)));

		public void LogException(LogEntry entry)
		{
			entry.IsError = true;
			this.Log.Add(entry);
		}

		public void ThrowOnAborted()
		{
			if (this.Aborted)
			{
				throw new ThreadUserAbortedException();
			}
		}
	}

	public class LogEntry
	{
		public LogEntry(string message)
		{
			this.Message = message;
		}

		public string Message { get; }
		public string File { get; set; }
		public bool IsError { get; set; }
		public override string ToString() => (this.IsError ? "error: " : string.Empty) + (this.File is null ? string.Empty : this.File + ": ") + this.Message;
	}

	public class ThreadUserAbortedException : Exception
	{
	}
}
