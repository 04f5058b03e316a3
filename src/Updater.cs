/*
 * Runs one update pass against the patch server. It fetches and validates the manifest, then
 * compares each listed file with the disk, using a saved per-file size, date and hash so that
 * unchanged files are not rehashed. Mismatching files are downloaded into ".part" files with range
 * resume and a hash check, then moved into place. Progress goes out through the four callback
 * delegates, fed by the shared _done and _total counters that each phase resets. The volatile flag
 * and request let Cancel come from another thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace M2Launcher
{
	/// <summary>Le fichier en cours : chemin, octets faits, taille.</summary>
	sealed class FileProgress
	{
		public string Path;
		public long Done, Size;
	}

	/// <summary>Les fichiers du patch, tels que le serveur les annonce.</summary>
	sealed class Manifest
	{
		public int Version { get; set; }
		public List<ManifestFile> Files { get; set; }
	}

	sealed class ManifestFile
	{
		public string Path { get; set; } //relatif au dossier du jeu, séparé par « / »
		public long Size { get; set; }
		/// <summary>
		/// ParseManifest only accepts 64 hex digits; comparisons with local hashes ignore case.
		/// </summary>
		public string Hash { get; set; } //SHA-256 en hexadécimal
	}

	/// <summary>Une passe de mise à jour : vérifier, télécharger, installer.</summary>
	sealed class Updater
	{
		public enum Outcome { UpToDate, Updated, Restarting }

		/// <summary>Le serveur du patch et des news, un seul réglage : la variable
		/// d’environnement EVSARIA2_SERVER, sinon l’adresse de production.</summary>
		internal static string Server
		{
			get { return (Environment.GetEnvironmentVariable("EVSARIA2_SERVER") ?? "http://203.0.113.10").TrimEnd('/'); }
		}

		//Taille, date et empreinte de chaque fichier à la dernière passe.
		const string StateName = "M2Launcher.state";

		/// <summary>
		/// Empty delegates by default, so every call site can invoke them without a null check.
		/// </summary>
		public Action<string> OnStatus = delegate { };
		public Action<UpdatePhase> OnPhase = delegate { };
		public Action<string, long, long> OnFile = delegate { };
		public Action<long, long, string> OnProgress = delegate { };

		readonly string _dir;
		volatile bool _cancel;
		/// <summary>
		/// The in-flight download, kept so that Cancel can abort a GetResponse or Read that is
		/// blocked on the network.
		/// </summary>
		volatile HttpWebRequest _request;
		/// <summary>
		/// The check phase sets _total to the bytes of files already on disk, and the download
		/// phase to the manifest sizes of the files to fetch. The install phase reuses the download
		/// total.
		/// </summary>
		long _done, _total;

		public Updater(string gameDir) { _dir = gameDir; }

		/// <summary>La passe en cours s’arrête sur OperationCanceledException.</summary>
		public void Cancel()
		{
			// The flag is set before Abort, so the exception that Abort causes is already seen
			// with _cancel true and gets wrapped by Run.
			_cancel = true;
			HttpWebRequest r = _request;
			if (r != null) r.Abort();
		}

		void Check() { if (_cancel) throw new OperationCanceledException(); }

		public Outcome Run(bool forceRehash)
		{
			try { return Pass(forceRehash); }
			catch (Exception e) when (_cancel && !(e is OperationCanceledException)) {
				throw new OperationCanceledException("Mise à jour annulée.", e);
			}
		}

		Outcome Pass(bool forceRehash)
		{
			OnStatus("Recherche des mises à jour…");
			Manifest m = FetchVerifiedManifest();
			Check();

			OnPhase(UpdatePhase.Checking);
			OnStatus("Vérification des fichiers…");
			Dictionary<string, string[]> last = LoadState();
			var state = new Dictionary<string, string[]>();
			var todo = new List<ManifestFile>();
			_done = 0;
			// Indexed in step with m.Files, so infos[i] describes m.Files[i].
			FileInfo[] infos = m.Files.Select(f => new FileInfo(Local(f))).ToArray();
			_total = infos.Where(fi => fi.Exists).Sum(fi => fi.Length);
			for (int i = 0; i < infos.Length; i++) {
				ManifestFile f = m.Files[i];
				FileInfo fi = infos[i];
				if (!fi.Exists) { todo.Add(f); continue; }
				// seen holds length, UTC ticks and hash, as built by Stamp.
				string[] seen = Stamp(fi, null), before;
				//Même taille et même date qu’à la dernière passe : l’empreinte notée suffit.
				if (!forceRehash && last.TryGetValue(f.Path, out before)
				    && before[0] == seen[0] && before[1] == seen[1]) {
					// The recorded hash is reused, and the file still counts toward progress as if
					// it had been read.
					seen[2] = before[2];
					_done += fi.Length;
					OnFile(f.Path, fi.Length, fi.Length);
					OnProgress(_done, _total, f.Path);
				} else seen[2] = Sha256(fi.FullName, f.Path, fi.Length);
				state[f.Path] = seen;
				if (!string.Equals(seen[2], f.Hash, StringComparison.OrdinalIgnoreCase)) todo.Add(f);
			}
			// Saved before any download, so the next pass can skip rehashing even if this one
			// fails later; missing files get no entry.
			SaveState(state);
			if (todo.Count == 0) return Outcome.UpToDate;

			OnPhase(UpdatePhase.Downloading);
			OnStatus("Téléchargement des mises à jour…");
			_done = 0;
			_total = todo.Sum(f => f.Size);
			foreach (ManifestFile f in todo) Download(f);

			OnPhase(UpdatePhase.Installing);
			OnStatus("Installation des fichiers…");
			string self = Path.GetFullPath(typeof(Updater).Assembly.Location);
			bool restart = false;
			_done = 0;
			foreach (ManifestFile f in todo) {
				Check();
				string local = Local(f);
				// A case-insensitive comparison, since Windows paths ignore case.
				if (string.Equals(Path.GetFullPath(local), self, StringComparison.OrdinalIgnoreCase)) {
					//L’exe qui tourne ne s’écrase pas : il se renomme, le nouveau prend sa place.
					File.Delete(local + ".old");
					File.Move(local, local + ".old");
					restart = true;
				} else File.Delete(local);
				File.Move(local + ".part", local);
				// Stamped after the move with the manifest hash, so the next pass trusts this file
				// without rehashing it.
				state[f.Path] = Stamp(new FileInfo(local), f.Hash);
				_done += f.Size;
				OnFile(f.Path, f.Size, f.Size);
				OnProgress(_done, _total, f.Path);
			}
			SaveState(state);
			if (!restart) return Outcome.Updated;
			Process.Start(new ProcessStartInfo(self) { WorkingDirectory = _dir, UseShellExecute = true });
			return Outcome.Restarting;
		}

		/// <summary>Télécharge dans local.part, en reprenant ce qui y est déjà,
		/// puis vérifie l’empreinte.</summary>
		void Download(ManifestFile f)
		{
			string local = Local(f), part = local + ".part";
			Directory.CreateDirectory(Path.GetDirectoryName(local));
			// Bytes left by an earlier attempt; a ".part" longer than the manifest size cannot be
			// a prefix, so it is discarded.
			long have = File.Exists(part) ? new FileInfo(part).Length : 0;
			if (have > f.Size) { File.Delete(part); have = 0; }
			// A complete ".part" goes straight to the hash check. For example, with Size 1000 and
			// 400 bytes already on disk, the request asks for the range from 400 and the response
			// is appended.
			if (have < f.Size || !File.Exists(part)) {
				var req = (HttpWebRequest)WebRequest.Create(Server + "/files/"
				          + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)));
				if (have > 0) req.AddRange(have);
				_request = req;
				Check();
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (Stream src = resp.GetResponseStream()) {
					//Sans 206, le serveur renvoie le fichier entier : on repart de zéro.
					if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
					using (var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create)) {
						// Resumed bytes count toward progress at once.
						_done += have;
						var buf = new byte[81920];
						int n;
						OnFile(f.Path, have, f.Size);
						while ((n = src.Read(buf, 0, buf.Length)) > 0) {
							Check();
							dst.Write(buf, 0, n);
							have += n;
							_done += n;
							OnFile(f.Path, have, f.Size);
							OnProgress(_done, _total, f.Path);
						}
					}
				}
				_request = null;
			} else _done += have;
			// A mismatching file is deleted so that the next attempt downloads it from zero.
			if (!string.Equals(Sha256(part, null, 0), f.Hash, StringComparison.OrdinalIgnoreCase)) {
				File.Delete(part);
				throw new InvalidDataException("Fichier corrompu : " + f.Path);
			}
		}

		/// <summary>L’empreinte d’un fichier ; avec un nom, la lecture compte dans
		/// la progression.</summary>
		string Sha256(string file, string name, long size)
		{
			// With a null name, no progress is reported; size is only passed to OnFile.
			using (var sha = SHA256.Create())
			using (var s = File.OpenRead(file)) {
				var buf = new byte[81920];
				int n;
				long read = 0;
				while ((n = s.Read(buf, 0, buf.Length)) > 0) {
					Check();
					sha.TransformBlock(buf, 0, n, null, 0);
					if (name == null) continue;
					read += n;
					_done += n;
					OnFile(name, read, size);
					OnProgress(_done, _total, name);
				}
				sha.TransformFinalBlock(buf, 0, 0);
				// Lowercase hex, 64 characters.
				return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
			}
		}

		string Local(ManifestFile f) { return Path.Combine(_dir, f.Path.Replace('/', Path.DirectorySeparatorChar)); }

		static string[] Stamp(FileInfo fi, string hash)
		{
			// Invariant culture keeps the state file's numbers the same whatever the user's
			// locale.
			return new[] { fi.Length.ToString(CultureInfo.InvariantCulture),
			               fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), hash };
		}

		Dictionary<string, string[]> LoadState()
		{
			var d = new Dictionary<string, string[]>();
			string file = Path.Combine(_dir, StateName);
			if (!File.Exists(file)) return d;
			foreach (string line in File.ReadAllLines(file)) {
				string[] p = line.Split('\t');
				// Each line is the path and then the three stamp fields, tab-separated; any other
				// shape is skipped.
				if (p.Length == 4) d[p[0]] = new[] { p[1], p[2], p[3] };
			}
			return d;
		}

		void SaveState(Dictionary<string, string[]> state)
		{
			File.WriteAllLines(Path.Combine(_dir, StateName),
			                   state.Select(e => e.Key + "\t" + string.Join("\t", e.Value)));
		}

		#region Manifeste
		/// <summary>Le manifeste du serveur, refusé s’il est mal formé ou si un de
		/// ses chemins sort du dossier du jeu.</summary>
		public static Manifest FetchVerifiedManifest()
		{
			using (var wc = new WebClient { Encoding = Encoding.UTF8 })
				return ParseManifest(wc.DownloadString(Server + "/manifest.json"));
		}

		internal static Manifest ParseManifest(string json)
		{
			Manifest m;
			try { m = new JavaScriptSerializer().Deserialize<Manifest>(json); }
			catch (Exception e) { throw new FormatException("Manifeste illisible.", e); }
			// A version of zero or less, or a missing file list, rejects the whole manifest.
			if (m == null || m.Version <= 0 || m.Files == null) throw new FormatException("Manifeste incomplet.");
			foreach (ManifestFile f in m.Files)
				if (f == null || !InsideGame(f.Path) || f.Size < 0
				    || f.Hash == null || !Regex.IsMatch(f.Hash, "^[0-9a-fA-F]{64}$"))
					throw new FormatException("Entrée du manifeste refusée : " + (f != null ? f.Path : "null"));
			return m;
		}

		//Un chemin relatif, sans racine, lecteur, « . » ni « .. ».
		static bool InsideGame(string path)
		{
			// A colon would allow a drive letter or an alternate stream.
			if (string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0
			    || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
			// Both separators are split, so a leading, doubled or trailing slash yields an empty
			// segment and is refused.
			return path.Split('/', '\\').All(s => s.Length > 0 && s != "." && s != "..");
		}
		#endregion

		/// <summary>Une taille en unités françaises : 512 o, 1,5 Ko, 12,0 Mo, 3,2 Go.</summary>
		public static string FormatSize(long bytes)
		{
			if (bytes < 1024) return bytes + " o";
			string[] units = { "Ko", "Mo", "Go" };
			double v = bytes / 1024.0;
			int u = 0;
			// Capped at Go: 1536 gives "1,5 Ko", and 2 TiB gives "2048,0 Go".
			while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
			return v.ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")) + " " + units[u];
		}

		/// <summary>Une phrase que le joueur comprend, pour chaque échec d’une passe.</summary>
		public static string Explain(Exception e)
		{
			var web = e as WebException;
			if (web != null) {
				var r = web.Response as HttpWebResponse;
				// A WebException with an HTTP response reports its status code; without one, the
				// server was not reached at all.
				return r != null
				     ? "Le serveur de mise à jour a répondu par une erreur (" + (int)r.StatusCode + ") : réessaie dans quelques minutes."
				     : "Le serveur de mise à jour est injoignable : vérifie ta connexion Internet, puis réessaie.";
			}
			if (e is IOException && DiskFull((IOException)e))
				return "Le disque est plein : libère de l'espace, puis réessaie.";
			if (e is UnauthorizedAccessException)
				return "Accès refusé au dossier du jeu : ferme le jeu s'il est ouvert, puis réessaie.";
			if (e is InvalidDataException)
				return "Un fichier est arrivé corrompu : réessaie pour le télécharger à nouveau.";
			if (e is FormatException)
				return "La liste des fichiers envoyée par le serveur a été refusée : réessaie plus tard.";
			return "La mise à jour s'est arrêtée sur une erreur inattendue : réessaie, ou vérifie et répare les fichiers.";
		}

		//ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
		internal static bool DiskFull(IOException e)
		{
			// The low 16 bits of the HResult carry the Win32 error code.
			int code = e.HResult & 0xFFFF;
			return code == 112 || code == 39;
		}
	}
}
