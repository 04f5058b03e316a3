using System;
using System.IO;
using System.Windows.Forms;

namespace M2Launcher
{
	static class Program
	{
		/// <summary>Depuis une installation du jeu, la fenêtre du launcher ; sinon,
		/// l’installation.</summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			string folder = Path.GetDirectoryName(Application.ExecutablePath);
			Application.Run(Install.Resolve(folder, -1).Existing ? (Form)new Evsaria2Form(folder) : new InstallForm());
		}
	}
}
