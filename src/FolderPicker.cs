using System;
using System.Windows.Forms;

namespace M2Launcher
{
	/// <summary>Le choix d’un dossier par la boîte de Windows Forms.</summary>
	static class FolderPicker
	{
		/// <summary>Le dossier choisi, ou null si le joueur annule.</summary>
		public static string Pick(IntPtr owner, string startFolder, string title)
		{
			using (var d = new FolderBrowserDialog { Description = title, SelectedPath = startFolder, ShowNewFolderButton = true })
				return d.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK ? d.SelectedPath : null;
		}
	}
}
