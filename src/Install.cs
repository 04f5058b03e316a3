using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace M2Launcher
{
	/// <summary>Une erreur dont le message se montre tel quel au joueur.</summary>
	sealed class UserException : Exception
	{
		public UserException(string message) : base(message) { }
	}

	/// <summary>Le choix du dossier et l’installation du launcher.</summary>
	static class Install
	{
		//Ce qui fait d’un dossier une installation du jeu.
		const string Marker = "Evsaria2.install";

		/// <summary>Evsaria2 dans les données locales de l’utilisateur : aucune élévation.</summary>
		public static string DefaultDir()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evsaria2");
		}

		/// <summary>Le dossier final, l’espace libre et l’erreur éventuelle ;
		/// requiredBytes négatif : taille inconnue.</summary>
		public static InstallTarget Resolve(string folder, long requiredBytes)
		{
			var t = new InstallTarget { Chosen = folder };
			try {
				if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
					throw new ArgumentException("chemin relatif");
				string full = Path.GetFullPath(Path.Combine(folder, ".")); //sans séparateur final
				t.Existing = File.Exists(Path.Combine(full, Marker));
				//Le dossier lui-même s’il est une installation, vide ou encore absent ;
				//sinon, son sous-dossier Evsaria2.
				t.Final = t.Existing || !Directory.Exists(full) || !Directory.EnumerateFileSystemEntries(full).Any()
				        ? full : Path.Combine(full, "Evsaria2");
				if (File.Exists(t.Final)) {
					t.Error = "« " + t.Final + " » est un fichier : choisis un autre dossier.";
					return t;
				}
			} catch (Exception e) when (e is ArgumentException || e is NotSupportedException
			                            || e is IOException || e is UnauthorizedAccessException || e is SecurityException) {
				t.Error = "Ce dossier ne peut pas accueillir le jeu : choisis-en un autre.";
				return t;
			}
			try {
				var drive = new DriveInfo(Path.GetPathRoot(t.Final));
				t.FreeBytes = drive.AvailableFreeSpace;
				t.Drive = drive.Name.TrimEnd('\\');
			} catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException) {
				//espace inconnu
			}
			if (!t.Existing && requiredBytes >= 0 && t.FreeBytes >= 0 && t.FreeBytes < requiredBytes)
				t.Error = "Pas assez d'espace sur le disque " + t.Drive.TrimEnd(':') + " : il faut "
				        + Updater.FormatSize(requiredBytes) + ", il reste " + Updater.FormatSize(t.FreeBytes) + ".";
			return t;
		}

		/// <summary>Installe le launcher dans t.Final, crée les raccourcis demandés
		/// et démarre le launcher installé.</summary>
		public static void Run(InstallTarget t, bool desktop, bool startMenu)
		{
			string self = typeof(Install).Assembly.Location;
			string exe = Path.Combine(t.Final, Path.GetFileName(self));
			try {
				Directory.CreateDirectory(t.Final);
				if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
					File.Copy(self, exe, true);
				File.WriteAllText(Path.Combine(t.Final, Marker), "");
				if (desktop) Shortcut(Environment.SpecialFolder.DesktopDirectory, exe);
				if (startMenu) Shortcut(Environment.SpecialFolder.Programs, exe);
			} catch (UnauthorizedAccessException) {
				throw new UserException("Accès refusé : ce dossier est protégé. Choisis-en un autre, par exemple dans ton dossier personnel.");
			} catch (IOException e) {
				throw new UserException(Updater.DiskFull(e)
					? "Le disque est plein : libère de l'espace ou choisis un autre disque."
					: "L'installation a échoué : " + e.Message);
			}
			try {
				Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = t.Final, UseShellExecute = true });
			} catch (Win32Exception e) {
				throw new UserException("Le jeu est installé, mais le launcher n'a pas démarré : " + e.Message);
			}
		}

		//Un raccourci Internet (.url) : aucun COM. Rien là où le système n’a pas ce dossier.
		static void Shortcut(Environment.SpecialFolder where, string exe)
		{
			string dir = Environment.GetFolderPath(where);
			if (dir.Length == 0 || !Directory.Exists(dir)) return;
			File.WriteAllLines(Path.Combine(dir, "Evsaria2.url"), new[] {
				"[InternetShortcut]", "URL=" + new Uri(exe).AbsoluteUri, "IconFile=" + exe, "IconIndex=0" });
		}
	}
}
