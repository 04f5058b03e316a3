/*
 * Runs Updater and the main window against the local server and compares the results byte for byte
 * with the reference files under stubs/game. The tests cover a first download into an empty folder
 * followed by play, and a second pass with nothing to do. They cover the size-and-date shortcut
 * that only a forced rehash bypasses, and the resume of a .part file, whose full hash is still
 * checked. They also check cancellation, the readable sentences Explain gives for network,
 * corruption and manifest failures, manifest validation and French size formatting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace M2Launcher.Tests
{
	public class UpdateTests
	{
		/// <summary>
		/// These are the reference copies; each downloaded file must equal its copy here byte for
		/// byte.
		/// </summary>
		static readonly string Game = Path.Combine(Stub.Stubs, "game");

		/// <summary>
		/// _status is private, so it is read by reflection; the tests wait for exact French status
		/// strings.
		/// </summary>
		static string Status(Evsaria2Form f)
		{
			return (string)typeof(Evsaria2Form).GetField("_status", WindowTests.Hidden).GetValue(f);
		}

		static void AssertSameAsServer(string dir, string path)
		{
			Assert.Equal(File.ReadAllBytes(Path.Combine(Game, path)), File.ReadAllBytes(Path.Combine(dir, path)));
		}

		[Fact]
		public void MainWindowDownloadsAnEmptyFolderPlaysThenFindsNothingToDo()
		{
			using (new Stub()) {
				string dir = Stub.TempDir(), log = Path.Combine(Stub.TempDir(), "stub.log");
				Environment.SetEnvironmentVariable("STUB_LOG", log);
				using (var form = new Evsaria2Form(dir)) {
					form.Show();
					Stub.Pump(() => Status(form) == "Le jeu est à jour.");
					Assert.Equal("Le jeu est à jour.", Status(form));
					//Entrée joue : le client part du dossier du jeu, le launcher se ferme.
					WindowTests.Key(form, Keys.Return);
					Stub.Pump(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n")); //la ligne entière, pas le fichier vide
					Assert.True(form.IsDisposed);
				}
				// A single line proves the client ran once, from the game folder.
				Assert.Equal("metin2client.exe " + dir + "\n", File.ReadAllText(log));
				foreach (string f in new[] { "config.cfg", "metin2client.exe", "pack/locale.txt", "pack/world.dat" })
					AssertSameAsServer(dir, f);
				// A fresh Updater on the same folder must find everything already in place.
				Assert.Equal(Updater.Outcome.UpToDate, new Updater(dir).Run(false));
			}
		}

		[Fact]
		public void OnlyForcedRehashSeesAFileAlteredWithSameSizeAndDate()
		{
			using (new Stub()) {
				string dir = Stub.TempDir(), file = Path.Combine(dir, "pack", "world.dat");
				var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc); //Mono n’écrit les dates qu’à la µs
				// The first pass downloads everything.
				new Updater(dir).Run(false);
				File.SetLastWriteTimeUtc(file, stamp);
				new Updater(dir).Run(false); //note la taille et cette date
				// Overwriting two bytes in place keeps the length. Resetting the date afterwards
				// leaves size and date exactly as recorded, so only hashing can notice the change.
				using (var s = File.OpenWrite(file)) { s.Position = 10; s.WriteByte(0x55); s.WriteByte(0xAA); }
				File.SetLastWriteTimeUtc(file, stamp);

				Assert.Equal(Updater.Outcome.UpToDate, new Updater(dir).Run(false));
				// Run(true) rehashes every file, finds the altered one and downloads it again.
				Assert.Equal(Updater.Outcome.Updated, new Updater(dir).Run(true));
				AssertSameAsServer(dir, "pack/world.dat");
			}
		}

		[Fact]
		public void PartialFileIsResumedAndItsHashChecked()
		{
			using (new Stub()) {
				string dir = Stub.TempDir(), part = Path.Combine(dir, "pack", "world.dat.part");
				Directory.CreateDirectory(Path.GetDirectoryName(part));
				//Un début faux : repris tel quel, le fichier arrive corrompu.
				File.WriteAllBytes(part, new byte[1000]);
				// The wrong first 1000 bytes are kept and the rest is appended, so the whole-file
				// hash fails. The .part must then be deleted so that a retry starts from zero.
				var e = Assert.Throws<InvalidDataException>(() => new Updater(dir).Run(false));
				Assert.Equal("Un fichier est arrivé corrompu : réessaie pour le télécharger à nouveau.", Updater.Explain(e));
				Assert.False(File.Exists(part));

				// With a correct first 1000 bytes, the resumed file matches, and the .part is gone
				// once the real file is in place.
				File.WriteAllBytes(part, File.ReadAllBytes(Path.Combine(Game, "pack", "world.dat")).Take(1000).ToArray());
				Assert.Equal(Updater.Outcome.Updated, new Updater(dir).Run(false));
				AssertSameAsServer(dir, "pack/world.dat");
				Assert.False(File.Exists(part));
			}
		}

		[Fact]
		public void CancelledPassEndsInOperationCanceled()
		{
			using (new Stub()) {
				var u = new Updater(Stub.TempDir());
				// Cancelling before Run makes the pass throw OperationCanceledException rather
				// than return an Outcome.
				u.Cancel();
				Assert.Throws<OperationCanceledException>(() => u.Run(false));
			}
		}

		[Fact]
		public void ServerDownFailsThePassWithAReadableSentenceAndLeavesNoFeed()
		{
			// No server is started here; Down points at loopback port 9, where nothing listens.
			Stub.Down();
			var e = Assert.ThrowsAny<WebException>(() => new Updater(Stub.TempDir()).Run(false));
			Assert.StartsWith("Le serveur de mise à jour est injoignable", Updater.Explain(e));
			Assert.ThrowsAny<WebException>(() => Updater.FetchVerifiedManifest());
			// The feed fails quietly with null, where Updater throws WebException.
			Assert.Null(FeedData.Fetch());
			Assert.Null(FeedData.FetchThumb("http://127.0.0.1:9/thumbs/news1.png", 180, 64));
		}

		[Theory]
		[InlineData("{")]
		[InlineData("{\"Version\":0,\"Files\":[]}")]
		[InlineData("{\"Version\":1}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"../evil.dll\",\"Size\":1,\"Hash\":\"H\"}]}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"/etc/evil\",\"Size\":1,\"Hash\":\"H\"}]}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"pack\\\\..\\\\..\\\\evil\",\"Size\":1,\"Hash\":\"H\"}]}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"C:evil\",\"Size\":1,\"Hash\":\"H\"}]}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"a.dat\",\"Size\":-1,\"Hash\":\"H\"}]}")]
		[InlineData("{\"Version\":1,\"Files\":[{\"Path\":\"a.dat\",\"Size\":1,\"Hash\":\"abc\"}]}")]
		public void ManifestMalformedOrLeavingTheGameFolderIsRefused(string json)
		{
			// Every "H" becomes a 64-character hash, so each case is refused only for its own
			// flaw: bad syntax, version 0, no Files, a path leaving the folder, a negative size,
			// or a short hash.
			string hash = new string('a', 64);
			var e = Assert.Throws<FormatException>(() => Updater.ParseManifest(json.Replace("\"H\"", "\"" + hash + "\"")));
			Assert.StartsWith("La liste des fichiers envoyée par le serveur a été refusée", Updater.Explain(e));
			// A valid manifest still parses and keeps its version, so the refusals are not
			// blanket.
			Assert.Equal(2, Updater.ParseManifest("{\"Version\":2,\"Files\":[{\"Path\":\"pack/a.dat\",\"Size\":1,\"Hash\":\"" + hash + "\"}]}").Version);
		}

		/// <summary>
		/// The units step by 1024 and use a decimal comma: 1536 / 1024 = 1.5 gives "1,5 Ko", and 5
		/// &lt;&lt; 30 gives "5,0 Go".
		/// </summary>
		[Theory]
		[InlineData(512L, "512 o")]
		[InlineData(1536L, "1,5 Ko")]
		[InlineData(5L << 30, "5,0 Go")]
		public void SizesAreWrittenInFrenchUnits(long bytes, string text)
		{
			Assert.Equal(text, Updater.FormatSize(bytes));
		}
	}
}
