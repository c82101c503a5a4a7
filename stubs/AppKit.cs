// Stand-in for TELTATRO.AppKit's Editor, the host program's editor window, not the real kit: a
// plain window handle that records the backups asked of it.
using System;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
	public class Editor : IWin32Window
	{
		public IntPtr Handle => IntPtr.Zero;
		public bool SupportsBackupsFolder { get; set; }
		public UrlList Backups { get; } = new UrlList();

		public void AddBackup(IUrl file, bool overwrite) => this.Backups.AddUnique(file.ToUrl());
	}
}
