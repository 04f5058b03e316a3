/*
 * Checks that the news feed fetched from the local server comes back as cards, promo and
 * thumbnails, and that the main window hands those addresses and its game folder to outside
 * programs, which log one line each. It also checks the filters that decide which site paths and
 * invitation links may be opened, and how Install picks and checks a target folder. The feed tests
 * run inside a Stub, which starts the local server and points EVSARIA2_SERVER at it. The install
 * tests use only fresh temporary folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace M2Launcher.Tests
{
	public class FeedTests
	{
		[Fact]
		public void FeedGivesTheThreeNewestCardsWithTheirThumbnails()
		{
			// Disposing the Stub kills the server, so every fetch in this test must happen inside
			// the using block.
			using (new Stub()) {
				FeedData d = FeedData.Fetch();
				// The cards are expected newest first and cut to three.
				Assert.Equal(new[] { "2026-12-10", "2026-12-05", "2026-11-28" }, d.Cards.ConvertAll(c => c.Date));
				Assert.Equal("/news/patch-1-4", d.Cards[0].Url);
				Assert.Equal("ÉVÉNEMENT D'HIVER", d.PromoTitle);
				Assert.True(FeedData.IsDiscord(d.Discord));
				// The thumbnail must come back at exactly the width and height requested.
				using (var thumb = FeedData.FetchThumb(d.Cards[0].Thumb, 180, 64))
					Assert.Equal(new System.Drawing.Size(180, 64), thumb.Size);
			}
		}

		[Fact]
		public void MainWindowHandsTheFeedsAddressesToTheBrowserAndTheGameFolderToExplorer()
		{
			using (new Stub()) {
				string dir = Stub.TempDir(), log = Path.Combine(Stub.TempDir(), "stub.log");
				// Each stub program appends its line to STUB_LOG. Prepending Stubs to PATH, with
				// the ':' separator, makes programs found there run ahead of system ones.
				Environment.SetEnvironmentVariable("STUB_LOG", log);
				Environment.SetEnvironmentVariable("PATH", Stub.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
				using (var form = new Evsaria2Form(dir)) {
					form.Show();
					// The card, promo and Discord addresses come from the feed, so the test waits
					// for the private _feed field to be set before activating anything.
					Stub.Pump(() => typeof(Evsaria2Form).GetField("_feed", WindowTests.Hidden).GetValue(form) != null);
					// Activate is private and takes an int, so it is looked up by its exact
					// signature and each Hot value is cast to int.
					MethodInfo activate = typeof(Evsaria2Form).GetMethod("Activate", WindowTests.Hidden, null, new[] { typeof(int) }, null);
					foreach (Hot h in new[] { Hot.Card1, Hot.Promo, Hot.AllNews, Hot.Site, Hot.Discord })
						activate.Invoke(form, new object[] { (int)h });
					var menu = (ContextMenuStrip)typeof(Evsaria2Form).GetField("_menu", WindowTests.Hidden).GetValue(form);
					// The second menu item is the one expected to produce the explorer line for
					// the game folder.
					menu.Items[1].PerformClick();
					// Six lines are expected: five browser openings plus the explorer one.
					Stub.Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 6);
				}
				//Les stand-ins tournent en parallèle : l’ordre des lignes ne compte pas.
				Assert.Equal(new[] {
					"xdg-open https://launcher-site.example/news/patch-1-4", "xdg-open https://launcher-site.example/events/hiver",
					"xdg-open https://launcher-site.example/news", "xdg-open https://launcher-site.example/",
					"xdg-open https://discord.gg/evsaria2", "explorer.exe " + dir }.OrderBy(l => l), File.ReadAllLines(log).OrderBy(l => l));
			}
		}

		/// <summary>
		/// Only paths rooted at a single slash pass. Relative, protocol-relative, dot-dot climbing,
		/// backslashed, absolute-URL and null paths are refused.
		/// </summary>
		[Theory]
		[InlineData("/", true)]
		[InlineData("/news/patch-1-4", true)]
		[InlineData("news", false)]
		[InlineData("//evil.example/x", false)]
		[InlineData("/x/../../y", false)]
		[InlineData("/x\\y", false)]
		[InlineData("https://evil.example/", false)]
		[InlineData(null, false)]
		public void OnlySitePathsAreOpened(string path, bool ok)
		{
			Assert.Equal(ok, FeedData.IsSitePath(path));
		}

		/// <summary>
		/// Only https invitation addresses on the two invite hosts pass. Plain http, look-alike
		/// hosts, dot-dot segments and an invite hidden in a query string are refused.
		/// </summary>
		[Theory]
		[InlineData("https://discord.gg/evsaria2", true)]
		[InlineData("https://discord.com/invite/Ab-3", true)]
		[InlineData("http://discord.gg/evsaria2", false)]
		[InlineData("https://discord.gg.evil.example/x", false)]
		[InlineData("https://discord.gg/x/../../evil", false)]
		[InlineData("https://evil.example/?https://discord.gg/x", false)]
		public void OnlyHttpsDiscordInvitationsAreOpened(string url, bool ok)
		{
			Assert.Equal(ok, FeedData.IsDiscord(url));
		}
	}

	public class InstallTests
	{
		[Fact]
		public void ResolveChoosesTheFinalFolderAndChecksIt()
		{
			// Three cases are set up: empty exists and is empty, missing does not exist yet, and
			// full holds a file, so it counts as occupied.
			string empty = Stub.TempDir(), root = Stub.TempDir();
			string missing = Path.Combine(root, "new"), full = Path.Combine(root, "full");
			Directory.CreateDirectory(full);
			File.WriteAllText(Path.Combine(full, "notes.txt"), "");

			Assert.Equal(empty, Install.Resolve(empty, 0).Final);        //vide
			Assert.Equal(missing, Install.Resolve(missing, 0).Final);    //encore absent
			InstallTarget t = Install.Resolve(full, 0);                  //occupé : son sous-dossier
			Assert.Equal(Path.Combine(full, "Evsaria2"), t.Final);
			Assert.False(t.Existing);
			Assert.Null(t.Error);
			// Free space is reported even though the chosen subfolder does not exist yet.
			Assert.True(t.FreeBytes > 0);

			// long.MaxValue bytes can never fit, so the space check must fail. A needed size of -2
			// skips that check.
			Assert.NotNull(Install.Resolve(missing, long.MaxValue).Error); //pas assez de place
			Assert.Null(Install.Resolve(missing, -2).Error);               //taille inconnue
			Assert.NotNull(Install.Resolve("relatif", 0).Error);
			File.WriteAllText(Path.Combine(full, "Evsaria2"), "");
			// With a file holding the subfolder's name, Resolve reports an error instead of
			// picking another folder.
			Assert.NotNull(Install.Resolve(full, 0).Error);                //Evsaria2 est un fichier
		}

		[Fact]
		public void AnInstallIsRecognisedAndAFailedInstallSaysWhy()
		{
			string root = Stub.TempDir(), blocker = Path.Combine(root, "file");
			File.WriteAllText(blocker, "");
			// Final lies under a plain file, so creating it must fail. Run has to report that as a
			// UserException.
			var t = new InstallTarget { Chosen = blocker, Final = Path.Combine(blocker, "Evsaria2") };
			Assert.Throws<UserException>(() => Install.Run(t, false, false));

			// An Evsaria2.install file makes root count as an existing install. Resolve keeps root
			// itself as Final, and the impossible size still gives no error.
			File.WriteAllText(Path.Combine(root, "Evsaria2.install"), "");
			InstallTarget existing = Install.Resolve(root, long.MaxValue);
			Assert.True(existing.Existing);
			Assert.Equal(root, existing.Final);
			Assert.Null(existing.Error);
		}
	}
}
