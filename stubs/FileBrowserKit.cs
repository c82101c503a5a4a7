// Stand-in for TELTATRO.FileBrowserKit's replace-file confirmation, a host dialog, not the real
// kit: a plain Windows Forms dialog with Replace, Skip, a repeat-for-all box and Cancel.
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.ReplicatedFileSystemKit;

namespace TELTATRO.FileBrowserKit
{
	public enum ReplaceFileResult
	{
		None,
		Replace,
		Skip
	}

	public class ReplaceFileDialog : Form
	{
		private readonly Label message = new Label { AutoSize = true };
		private readonly CheckBox repeat = new CheckBox { Name = "Repeat", Text = "Do this for all files", AutoSize = true };

		public ReplaceFileDialog()
		{
			this.Text = "Replace File";
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
			panel.Controls.AddRange(new Control[] { this.message, this.repeat, this.AddButton("Replace", ReplaceFileResult.Replace),
			  this.AddButton("Skip", ReplaceFileResult.Skip), this.AddButton("Cancel", ReplaceFileResult.None) });
			this.Controls.Add(panel);
			this.CancelButton = (IButtonControl)panel.Controls["Cancel"];
		}

		public IUrl Source { get; set; }
		public IUrl Target { get; set; }
		public IUrl TargetProxy { get; set; }
		public RfsFileSystem Rfs { get; set; }
		public bool RepeatAction => this.repeat.Checked;
		public ReplaceFileResult Result { get; private set; }

		public DialogResult Run(IWin32Window owner)
		{
			this.message.Text = $"\"{this.Target?.ToFileSystemPath()}\" exists.\nReplace it with \"{this.Source?.ToFileSystemPath()}\"?";
			return this.ShowDialog(owner);
		}

		private Button AddButton(string text, ReplaceFileResult result)
		{
			var button = new Button { Name = text, Text = text, DialogResult = result == ReplaceFileResult.None ? DialogResult.Cancel : DialogResult.OK };
			button.Click += (sender, e) => this.Result = result;
			return button;
		}
	}
}
