/*
 * Runs a game launcher window drawn entirely from images on a layered form. A background bitmap is
 * composed once, and each Render pass overlays the icons, promo text, news cards, status lines,
 * progress bars and play button on it. Once the window is shown, two background threads start: one
 * runs an Updater over the game folder, the other fetches the news feed and then its thumbnails.
 * Both threads hand their results to Ui callbacks, which set the fields Render reads and then call
 * Present. HitTest maps a point to a Hot id, and Activate turns that id into a link, the menu,
 * minimize, close, play or a new update pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace M2Launcher
{
	/// <summary>La fenêtre tout en PNG — 1068 × 620 — glissée sur le bureau
	/// telle qu’elle est dessinée.</summary>
	sealed class Evsaria2Form : LayeredForm
	{
		//Typographie du canevas.
		Font _f13, _f11, _f14, _fBold13, _fSemi10, _fBold12, _fBold11;

		static readonly Color CPromo    = Color.FromArgb(238, 242, 247); //#EEF2F7
		/// <summary>
		/// Semi-transparent (alpha 150) colour used for the promo subtitle under the opaque CPromo
		/// title.
		/// </summary>
		static readonly Color CPromoSub = Color.FromArgb(150, 200, 210, 225);

		/// <summary>
		/// Three card slots of 182 × 128, each 194 px to the right of the last (a 12 px gap).
		/// Without cards, DrawCards and HitTest treat the span from CardBox[0].X to
		/// CardBox[2].Right (58 to 628, width 570) as one wide banner.
		/// </summary>
		static readonly Rectangle[] CardBox =
		{
			new Rectangle(58, 258, 182, 128),
			new Rectangle(252, 258, 182, 128),
			new Rectangle(446, 258, 182, 128),
		};
		/// <summary>
		/// Its right edge (498 + 130 = 628) lines up with the right edge of the third card.
		/// </summary>
		static readonly Rectangle AllNewsBox = new Rectangle(498, 399, 130, 34);

		string _gameDir;     //dossier réel : on y vérifie, on y joue
		/// <summary>
		/// Set equal to _gameDir in the constructor; only this one appears on the Ready status
		/// line.
		/// </summary>
		string _shownDir;    //dossier qu’on écrit
		Bitmap _static;      //la fenêtre, fond compris
		PlayMode _mode;
		FeedData _feed;
		bool _feedDone;      //les news ont répondu (ou ne répondront pas)
		/// <summary>
		/// Hover and press ids come from the base form's integer ids, cast to this form's Hot
		/// values.
		/// </summary>
		Hot _hot { get { return (Hot)HotId; } } //survol
		Hot _pressed { get { return (Hot)PressedId; } }
		/// <summary>
		/// The thumbnail is drawn one pixel inside the card frame, so it is 180 px wide. StartFeed
		/// fetches thumbnails at CardBox[0].Width - 2 by this height.
		/// </summary>
		const int ThumbH = 64; //vignette : 182 × 64

		//Le panneau des trois statuts.
		string _status = "Recherche des mises à jour…";
		/// <summary>
		/// While empty, Render skips the per-file line entirely.
		/// </summary>
		string _file = ""; //fichier en cours d’examen ou de téléchargement
		UpdatePhase _phase;
		/// <summary>
		/// _fileDone/_fileSize drive bar 1 and _done/_total drive bar 2; a zero size or total gives
		/// a fraction of 0.
		/// </summary>
		long _fileDone;    //du fichier en cours
		long _fileSize;
		long _done, _total;
		/// <summary>
		/// When non-null, Render switches to the error layout; StartUpdate clears it at the start
		/// of each pass.
		/// </summary>
		string _error;
		/// <summary>
		/// Stays null outside the download phase; Render then divides by 1 second instead of the
		/// elapsed time.
		/// </summary>
		Stopwatch _dlClock; //depuis le début du téléchargement : la moyenne du débit

		ContextMenuStrip _menu;
		ToolStripMenuItem _repairItem;

		/// <summary>
		/// Replaced on every pass; callbacks compare their captured instance against it to drop
		/// updates from an older pass.
		/// </summary>
		Updater _updater;
		/// <summary>
		/// While alive, StartUpdate refuses to start another pass.
		/// </summary>
		Thread _worker;

		/// <param name="gameDir">Dossier où le jeu est installé.</param>
		public Evsaria2Form(string gameDir)
			: base(UiLayout.Width, UiLayout.Height, null)
		{
			_gameDir = gameDir;
			_shownDir = gameDir;
			ShowInTaskbar = true;
			// Fonts must exist before BuildMenu and BuildStatic, since the static title is drawn
			// with _fSemi10.
			_f11 = Res.Font("Regular", 11);
			_f13 = Res.Font("Regular", 13);
			_f14 = Res.Font("Regular", 14);
			_fBold13 = Res.Font("Bold", 13);
			_fSemi10 = Res.Font("SemiBold", 10);
			_fBold12 = Res.Font("Bold", 12);
			_fBold11 = Res.Font("Bold", 11);
			_menu = BuildMenu();
			BuildStatic();

			// Update and news work start only once the window has been shown.
			Shown += (a, b) => { StartUpdate(forceRehash: false); StartFeed(); };
			// Closing asks the current updater to cancel; the worker ignores the resulting
			// OperationCanceledException.
			FormClosing += (a, b) => { if (_updater != null) _updater.Cancel(); };
		}

		#region Fond (PNG)
		/// <summary>Compose le PNG de fond : cadre, illustration, logo, barres
		/// vides, séparateurs et titre des news.</summary>
		void BuildStatic()
		{
			// Sized in device pixels, while the scale transform below lets UiLayout coordinates
			// stay in design units.
			var b = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
			using (var g = Graphics.FromImage(b)) {
				Quality(g);
				// Anything outside the frame image stays transparent on the layered window.
				g.Clear(Color.Transparent);
				g.ScaleTransform(_scale, _scale);
				DrawImg(g, "frame", UiLayout.Frame);
				DrawImg(g, "hero", UiLayout.Hero);
				DrawImg(g, "logo", UiLayout.Logo);
				DrawImg(g, "bar1_empty", UiLayout.Bar1Empty);
				DrawImg(g, "bar2_empty", UiLayout.Bar2Empty);
				DrawImg(g, "news_sep", UiLayout.NewsSep);
				DrawImg(g, "news_sq_top", UiLayout.NewsSqTop);
				DrawImg(g, "news_sq_bot", UiLayout.NewsSqBot);
				DrawImg(g, "separator", UiLayout.Separator);

				// The section title sits at the first card's X, 20 px above the cards (238 vs
				// 258).
				Draw(g, "DERNIÈRES NEWS", _fSemi10, CLabel, CardBox[0].X, 238);
			}
			// The previous bitmap is disposed only after the new one is complete. StartFeed calls
			// this method again and restores the old feed if it throws.
			if (_static != null) _static.Dispose();
			_static = b;
		}
		#endregion

		void DrawButton(Graphics g, string baseName, Rectangle at, Hot id, bool enabled)
		{
			// Disabled buttons always show normal. "pressed" needs the pointer to be both down on
			// and still over the button; pressing then dragging away shows normal.
			string st = !enabled ? "normal"
			          : _pressed == id && _hot == id ? "pressed"
			          : _hot == id ? "hover" : "normal";
			DrawImg(g, baseName + "_" + st, at);
		}

		//Le libellé s’enfonce d’un pixel quand il est tenu.
		Rectangle Pressed(Hot id, Rectangle r)
		{
			// Same rule as DrawButton: the label only sinks while the button is held and still
			// hovered.
			if (_pressed != id || _hot != id) return r;
			return new Rectangle(r.X, r.Y + 1, r.Width, r.Height);
		}

		#region Dessin de la fenêtre
		//Barre de progression : le remplissage est coupé à frac de sa largeur,
		//la ronde d’extrémité ne se dessine que si le remplissage la contient.
		void DrawBar(Graphics g, int n, double frac)
		{
			// Out-of-range fractions are clamped, so 1.3 draws a full bar and -0.2 draws none.
			frac = Math.Max(0, Math.Min(1, frac));
			Rectangle rect = n == 1 ? UiLayout.Bar1Full : UiLayout.Bar2Full;
			Bitmap full = Res.Img("bar" + n + "_full");
			// The fill is cropped, not stretched: with a 400 px full image and frac 0.25, w = 100,
			// and the first 100 source pixels are copied to a 100-wide destination.
			int w = (int)Math.Round(full.Width * frac);
			// At w = 0 nothing is drawn and the empty bar from the static background shows
			// through.
			if (w <= 0) return;
			g.DrawImage(full, new Rectangle(rect.X, rect.Y, w, rect.Height),
			            new Rectangle(0, 0, w, full.Height), GraphicsUnit.Pixel);
			Bitmap end = Res.Img("bar" + n + "_end");
			Rectangle r = n == 1 ? UiLayout.Bar1End : UiLayout.Bar2End;
			// The end cap sits flush against the right end of the fill. It is skipped while the
			// fill is narrower than the cap, which would otherwise stick out left of the bar's
			// start.
			if (w >= end.Width)  //la ronde d’extrémité : à droite du remplissage
				g.DrawImage(end, new Rectangle(rect.X + w - end.Width, r.Y,
				                               end.Width, end.Height));
		}

		void DrawCards(Graphics g)
		{
			// There are three outcomes: skeletons while the feed is pending, the wide banner when
			// it failed or has no cards, and otherwise up to three cards.
			List<FeedCard> cs = _feed != null ? _feed.Cards : null;
			if (!_feedDone) { //requête en cours : trois cartes de chargement
				foreach (var box in CardBox) DrawSkeleton(g, box);
				return;
			}
			if (cs == null || cs.Count == 0) { //le bandeau en large : encart du canevas
				var box = new Rectangle(CardBox[0].X, CardBox[0].Y,
				                        CardBox[2].Right - CardBox[0].X,
				                        CardBox[0].Height);
				// The banner hovers as Card1, matching HitTest, which returns Card1 for the wide
				// rectangle.
				bool hot = _hot == Hot.Card1;
				CardFrame(g, box, hot);
				Bitmap logo = Res.Img("logo");
				// The logo is scaled to 84 px tall, keeping its aspect: a 200 × 100 logo gives tw
				// = 168.
				int th = 84, tw = logo.Width * th / logo.Height;
				g.DrawImage(logo, new Rectangle(box.X + 24, box.Y + (box.Height - th) / 2, tw, th));
				// The text column starts 22 px right of the logo.
				float tx = box.X + 24 + tw + 22;
				Draw(g, "Toutes les news de Evsaria2", _fBold12,
				     hot ? CAccent : CTitle, tx, box.Y + 44);
				Draw(g, "Événements, mises à jour, nouveautés :", _f13, CBody, tx, box.Y + 68);
				Draw(g, "retrouve-les sur le site.", _f13, CBody, tx, box.Y + 88);
				return;
			}
			for (int i = 0; i < CardBox.Length; i++) {
				// With fewer than three cards, the remaining slots stay empty background.
				if (i >= cs.Count) break;
				FeedCard card = cs[i];
				Rectangle box = CardBox[i];
				bool hot = _hot == Hot.Card1 + i;
				CardFrame(g, box, hot);
				// Inset by one pixel so the frame's outline stays visible around the image.
				Rectangle th = new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, ThumbH);
				if (card.Image != null) g.DrawImage(card.Image, th);
				else DrawThumbPlaceholder(g, th);
				// A light translucent wash over the thumbnail marks hover.
				if (hot) using (var v = new SolidBrush(Color.FromArgb(24, 200, 225, 245)))
					g.FillRectangle(v, th);
				//Fondu vertical du bas de la vignette vers la carte : le titre s’y lit.
				Rectangle fade = new Rectangle(th.X, th.Bottom - 18, th.Width, 18);
				using (var fade_brush = new LinearGradientBrush(new Rectangle(fade.X, fade.Y - 1, fade.Width, fade.Height + 2), Color.FromArgb(0, 20, 24, 32), Color.FromArgb(235, 20, 24, 32), LinearGradientMode.Vertical))//le gradient déborde d’un pixel en haut : un seuil net barrait la fine ligne grise du bas du cadre
					g.FillRectangle(fade_brush, fade);
				// Label and date start 10 px below the thumbnail; the title lines follow 18 px
				// lower.
				float tx = box.X + 10, ty = box.Y + ThumbH + 10;
				string label = card.Label;
				Draw(g, label, _fSemi10, CAccent, tx, ty);
				DateTime d;
				// The date only appears when it parses exactly as yyyy-MM-dd; it is then shown as
				// dd/MM/yyyy, and any other format is silently left out.
				if (card.Date != null && DateTime.TryParseExact(
				        card.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
				        DateTimeStyles.None, out d))
				{
					// The date is placed 7 px after the measured end of the label.
					float w = Measure(g, label, _fSemi10);
					Draw(g, "·  " + d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
					     _f11, CLabel, tx + w + 7, ty - 0.5f);
				}
				// The title wraps to at most two lines within the card width minus 10 px on each
				// side, 17 px apart.
				List<string> lines = Wrap(g, card.Title, _fBold12, box.Width - 20, 2);
				for (int k = 0; k < lines.Count; k++)
					Draw(g, lines[k], _fBold12, hot ? CAccent : CTitle, tx, ty + 18 + k * 17);
			}
		}

		//Ombre portée, fond en dégradé et filet d’un pixel, plus clair au survol.
		void CardFrame(Graphics g, Rectangle r, bool hot)
		{
			// The shadow is offset 2 px right and 3 px down and painted first, so the body covers
			// all of it except the offset edge.
			using (var sh = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
				g.FillRectangle(sh, r.X + 2, r.Y + 3, r.Width, r.Height);
			using (var b = new LinearGradientBrush(r, Color.FromArgb(250, 23, 27, 36),
			                Color.FromArgb(250, 16, 19, 26), LinearGradientMode.Vertical))
				g.FillRectangle(b, r);
			// Drawn at Width - 1 and Height - 1 so the one-pixel outline stays inside r.
			using (var pen = new Pen(hot ? Color.FromArgb(110, 170, 205)
			                            : Color.FromArgb(52, 60, 76)))
				g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
		}

		//La vignette n’est jamais vide : le logo du launcher sur fond sombre,
		//à 45 %.
		static void DrawThumbPlaceholder(Graphics g, Rectangle th)
		{
			using (var sh = new LinearGradientBrush(th, Color.FromArgb(36, 42, 56),
			                Color.FromArgb(20, 24, 32), LinearGradientMode.Vertical))
				g.FillRectangle(sh, th);
			Bitmap logo = Res.Img("logo");
			// For a 64 px thumbnail the logo is 50 px tall, leaving 7 px above and below; it is
			// centred horizontally.
			int h = th.Height - 14, w = logo.Width * h / logo.Height;
			// Matrix33 scales alpha, so the logo is drawn at 45 % opacity.
			var matrix = new ColorMatrix { Matrix33 = 0.45f };
			using (var attr = new ImageAttributes()) {
				attr.SetColorMatrix(matrix);
				g.DrawImage(logo, new Rectangle(th.X + (th.Width - w) / 2, th.Y + 7, w, h),
				            0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attr);
			}
		}

		//Aplats de loading plus clairs que le cadre : ils doivent se lire.
		void DrawSkeleton(Graphics g, Rectangle r)
		{
			// Grey blocks stand where the thumbnail, the label and the two title lines will
			// appear.
			CardFrame(g, r, false);
			using (var sk = new SolidBrush(Color.FromArgb(30, 35, 46))) {
				g.FillRectangle(sk, r.X + 1, r.Y + 1, r.Width - 2, ThumbH);
				g.FillRectangle(sk, r.X + 10, r.Y + ThumbH + 10, 70, 8);
				g.FillRectangle(sk, r.X + 10, r.Y + ThumbH + 28, r.Width - 30, 10);
				g.FillRectangle(sk, r.X + 10, r.Y + ThumbH + 45, r.Width - 70, 10);
			}
		}

		static string Pct(double f)
		{
			// Clamped to 0–1 and formatted with French conventions: 0.4567 gives "45,7 %".
			return (Math.Max(0, Math.Min(1, f)) * 100).ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")) + " %";
		}
		#endregion

		protected override void Render(Graphics g)
		{
			// The static bitmap is already in device pixels and goes down unscaled; Scale then
			// applies to everything drawn after it.
			g.DrawImageUnscaled(_static, 0, 0);
			Scale(g); //les vecteurs ci-dessous sont en 96 ppp

			DrawSmall(g, UiLayout.SbDiscord, "ic_discord", (int)Hot.Discord,
			          UiLayout.IcDiscord, UiLayout.IcDiscordHover);
			DrawSmall(g, UiLayout.SbSite, "ic_site", (int)Hot.Site,
			          UiLayout.IcSite, UiLayout.IcSiteHover);
			DrawSmall(g, UiLayout.SbSettings, "ic_settings", (int)Hot.Settings,
			          UiLayout.IcSettings, UiLayout.IcSettingsHover);
			DrawSmall(g, UiLayout.SbMin, "ic_min", (int)Hot.Min,
			          UiLayout.IcMin, UiLayout.IcMinHover);
			DrawSmall(g, UiLayout.SbClose, "ic_close", (int)Hot.Close,
			          UiLayout.IcClose, UiLayout.IcCloseHover);

			//Promo : les textes de l’API s’il y en a, sinon ceux du canevas.
			DrawButton(g, "promo", UiLayout.PromoNormal, Hot.Promo, true);
			DrawImg(g, "promo_icon", UiLayout.PromoIcon);
			// Both promo texts switch on PromoTitle alone, so the API subtitle is used whenever a
			// title came back.
			string ptitle = _feed != null && _feed.PromoTitle != null
			              ? _feed.PromoTitle : "EVSARIA2";
			string psub = _feed != null && _feed.PromoTitle != null
			            ? _feed.PromoSub : "VOIR LE SITE";
			Draw(g, Ellipsize(g, ptitle, _fBold13, 136), _fBold13, CPromo,
			     UiLayout.TxtPromoTitle.X, UiLayout.TxtPromoTitle.Y);
			Draw(g, Ellipsize(g, psub, _fSemi10, 136), _fSemi10, CPromoSub,
			     UiLayout.TxtPromoSub.X, UiLayout.TxtPromoSub.Y);

			DrawCards(g);
			DrawTextButton(g, AllNewsBox, "TOUTES LES NEWS", _fBold11, 10, true);

			Rectangle sl1 = UiLayout.TxtBar1Left, sr1 = UiLayout.TxtBar1Right;
			Rectangle sl2 = UiLayout.TxtBar2Left, sr2 = UiLayout.TxtBar2Right;
			// Right-hand values on both rows are right-aligned to the end of the first row's right
			// box.
			float rightX = sr1.Right; //alignés à droite
			// Error layout: the message goes on row 1 and the status on row 2. Bar 2 keeps the
			// last total fraction and bar 1 stays empty.
			if (_error != null) {
				Draw(g, Ellipsize(g, _error, _f13, 600), _f13, CError, sl1.X, sl1.Y);
				Draw(g, _status, _f13, CLabel, sl2.X, sl2.Y);
				DrawBar(g, 2, _total > 0 ? (double)_done / _total : 0);
			} else if (_mode == PlayMode.Ready) {
				Parts(g, _f13, sl1.X, sl1.Y, false, new KeyValuePair<string, Color>(
				          "Dossier du jeu : ", CLabel),
				      new KeyValuePair<string, Color>(
				          EllipsizePath(g, _shownDir, _f13, 430), CValue));
				Draw(g, _status, _f13, CLabel, sl2.X, sl2.Y);
				Parts(g, _f13, rightX, sr2.Y, true,
				      new KeyValuePair<string, Color>("100,0 %", CValue));
				DrawBar(g, 1, 1);
				DrawBar(g, 2, 1);
			} else {
				// Each fraction falls back to 0 until its size is known.
				double f1 = _fileSize > 0 ? (double)_fileDone / _fileSize : 0;
				double f2 = _total > 0 ? (double)_done / _total : 0;
				if (_phase == UpdatePhase.Downloading && _file.Length > 0) {
					string sizeStr = Updater.FormatSize(_fileSize);
					// Row 1 must fit within 420 px. The file name gets whatever remains after the
					// fixed label and the " [size]" suffix, and is ellipsized to that budget.
					const float fixedLen = 420; //ligne 1 : % + débit en retrait
					float budget = fixedLen - Measure(g, "Téléchargement : ", _f13)
					             - Measure(g, " [" + sizeStr + "]", _f13);
					Parts(g, _f13, sl1.X, sl1.Y, false,
					      new KeyValuePair<string, Color>("Téléchargement : ", CLabel),
					      new KeyValuePair<string, Color>(Ellipsize(g, _file, _f13, budget), CValue),
					      new KeyValuePair<string, Color>(" [", CLabel),
					      new KeyValuePair<string, Color>(sizeStr, CIce),
					      new KeyValuePair<string, Color>("]", CLabel));
					// Speed is bytes done divided by elapsed time, with the elapsed time floored
					// at 0.5 s: 3 MB after 0.2 s reads 6 MB/s instead of 15. _done and the clock
					// are both reset when the download phase starts.
					double secs = _dlClock != null
					            ? Math.Max(0.5, _dlClock.Elapsed.TotalSeconds) : 1;
					Parts(g, _f13, rightX, sr1.Y, true,
					      new KeyValuePair<string, Color>(Pct(f1), CValue),
					      new KeyValuePair<string, Color>(" [", CLabel),
					      new KeyValuePair<string, Color>(
					          Updater.FormatSize((long)(_done / secs)) + "/s", CIce),
					      new KeyValuePair<string, Color>("]", CLabel));
					Draw(g, "Progression totale :", _f13, CLabel, sl2.X, sl2.Y);
					Parts(g, _f13, rightX, sr2.Y, true,
					      new KeyValuePair<string, Color>(Pct(f2), CValue),
					      new KeyValuePair<string, Color>(" [", CLabel),
					      new KeyValuePair<string, Color>(Updater.FormatSize(_done), CIce),
					      new KeyValuePair<string, Color>(" sur ", CLabel),
					      new KeyValuePair<string, Color>(Updater.FormatSize(_total), CIce),
					      new KeyValuePair<string, Color>("]", CLabel));
				} else {
					// During checking, the file line and its percentage appear only once a file
					// has been reported.
					if (_file.Length > 0) {
						const float fixedLen = 420;
						float budget = fixedLen - Measure(g, "Vérification : ", _f13);
						Parts(g, _f13, sl1.X, sl1.Y, false,
						      new KeyValuePair<string, Color>("Vérification : ", CLabel),
						      new KeyValuePair<string, Color>(Ellipsize(g, _file, _f13, budget), CValue));
						Parts(g, _f13, rightX, sr1.Y, true,
						      new KeyValuePair<string, Color>(Pct(f1), CValue));
					}
					Draw(g, Ellipsize(g, _status, _f13, 400), _f13, CLabel, sl2.X, sl2.Y);
					// The total percentage stays hidden until the updater reports a total.
					if (_total > 0)
						Parts(g, _f13, rightX, sr2.Y, true,
						      new KeyValuePair<string, Color>(Pct(f2), CValue));
				}
				DrawBar(g, 1, f1);
				DrawBar(g, 2, f2);
			}

			// While updating, the play button is replaced by fixed images with no hover or press
			// state.
			if (_mode == PlayMode.Updating) {
				DrawImg(g, "play_updating", UiLayout.PlayUpdating);
				DrawImg(g, "lbl_updating", UiLayout.LblUpdating);
				return;
			}
			DrawButton(g, "play", UiLayout.PlayNormal, Hot.Play, true);
			DrawImg(g, "play_icon", UiLayout.PlayIcon);
			// Every mode except Ready shows the retry label; both labels sink 1 px while held.
			if (_mode == PlayMode.Ready)
				DrawImg(g, "lbl_play", Pressed(Hot.Play, UiLayout.LblPlay));
			else DrawImg(g, "lbl_retry", Pressed(Hot.Play, UiLayout.LblRetry));
		}

		/// <summary>
		/// The base form asks in design coordinates and receives the Hot value as an int.
		/// </summary>
		protected override int HitTestDesign(Point p) { return (int)HitTest(p); }

		/// <summary>
		/// The first match wins, in this order: title-bar icons, promo, all news, cards, play.
		/// </summary>
		Hot HitTest(Point lp)
		{
			if (UiLayout.SbDiscord.Contains(lp)) return Hot.Discord;
			if (UiLayout.SbSite.Contains(lp)) return Hot.Site;
			if (UiLayout.SbSettings.Contains(lp)) return Hot.Settings;
			if (UiLayout.SbMin.Contains(lp)) return Hot.Min;
			if (UiLayout.SbClose.Contains(lp)) return Hot.Close;
			// The promo and play areas are tested through Inset with 6, not through their full
			// layout rectangles.
			if (Inset(UiLayout.PromoNormal, 6).Contains(lp)) return Hot.Promo;
			if (AllNewsBox.Contains(lp)) return Hot.AllNews;
			//Sans carte, le bandeau large répond comme la première carte.
			if (_feedDone) {
				// A failed feed leaves _feed null, which counts as zero cards and enables the wide
				// banner.
				int n = _feed != null ? _feed.Cards.Count : 0;
				if (n == 0) {
					var wide = new Rectangle(CardBox[0].X, CardBox[0].Y,
					                         CardBox[2].Right - CardBox[0].X,
					                         CardBox[0].Height);
					if (wide.Contains(lp)) return Hot.Card1;
				}
				for (int i = 0; i < n && i < CardBox.Length; i++)
					if (CardBox[i].Contains(lp)) return Hot.Card1 + i;
			}
			if (Inset(UiLayout.PlayNormal, 6).Contains(lp)) return Hot.Play;
			return Hot.None;
		}

		//Jouer reste inactif pendant la mise à jour.
		protected override bool Clickable(int id)
		{
			Hot h = (Hot)id;
			// Hot.None is never clickable; Play is clickable in every mode except Updating.
			return h != Hot.None && (h != Hot.Play || _mode != PlayMode.Updating);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Enter acts like clicking Play: it launches in Ready and restarts the update in
			// Retry.
			if (e.KeyCode == Keys.Return && _mode != PlayMode.Updating)
				Activate((int)Hot.Play);
		}

		protected override void Activate(int id) { Activate((Hot)id); }
		void Activate(Hot h)
		{
			switch (h) {
			case Hot.Discord: //le lien de l’API s’il y est
				// The feed's link is used when present; otherwise a fixed invite link.
				Open(_feed != null && _feed.Discord != null
				     ? _feed.Discord : "https://discord.gg/evsaria2");
				break;
			case Hot.Site: //toujours le site
				OpenSite("/");
				break;
			case Hot.Settings:
				// Repair is greyed out during an update, matching StartUpdate's refusal to run
				// twice.
				_repairItem.Enabled = _mode != PlayMode.Updating;
				Rectangle sb = UiLayout.SbSettings;
				// Design coordinates are converted to device pixels with _scale; the menu opens 4
				// px below the settings icon.
				_menu.Show(this, new Point((int)(sb.X * _scale), (int)(sb.Bottom * _scale) + 4));
				break;
			case Hot.Min: WindowState = FormWindowState.Minimized; break;
			case Hot.Close: Close(); break;
			case Hot.Promo: //le lien de la promo, repli le site
				OpenSite(_feed != null && _feed.PromoUrl != null
				         ? _feed.PromoUrl : "/");
				break;
			case Hot.Card1: case Hot.Card2: case Hot.Card3: //le lien de chaque carte, repli la liste des news
				// In the banner case with zero cards, Card1 gives i = 0, which is not below
				// Cards.Count (0), so it falls back to /news.
				int i = h - Hot.Card1;
				OpenSite(_feed != null && i < _feed.Cards.Count ? _feed.Cards[i].Url : "/news");
				break;
			case Hot.AllNews: //la liste des news
				OpenSite("/news");
				break;
			case Hot.Play:
				// In Updating mode the click does nothing.
				if (_mode == PlayMode.Ready) Play();
				else if (_mode == PlayMode.Retry) StartUpdate(forceRehash: false);
				break;
			}
		}

		//N’ouvre que des chemins du site.
		void OpenSite(string path)
		{
			// Paths rejected by IsSitePath are ignored. Accepted ones are appended to the feed's
			// site base, or to a fixed base when the feed has none.
			if (FeedData.IsSitePath(path))
				Open((_feed != null && _feed.Site != null ? _feed.Site : "http://203.0.113.10") + path);
		}

		static void Open(string url) { Links.Open(url); }

		#region Menu Paramètres
		/// <summary>Deux rangées : vérifier et réparer les fichiers, ouvrir le
		/// dossier du jeu.</summary>
		ContextMenuStrip BuildMenu()
		{
			// The dark colour table below drives the renderer; no image margin, since items have
			// no icons.
			var menu = new ContextMenuStrip {
				ShowImageMargin = false,
				Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
				Font = Res.Font("Regular", 12), ForeColor = CValue,
			};
			// Repair runs the same update path but forces a rehash of the files.
			_repairItem = new ToolStripMenuItem(
				"Vérifier et réparer les fichiers", null,
				(a, b) => StartUpdate(forceRehash: true)) { ForeColor = CValue };
			menu.Items.Add(_repairItem);
			menu.Items.Add(new ToolStripMenuItem("Ouvrir le dossier du jeu", null, (a, b) => {
				// The folder is passed quoted so paths with spaces open correctly; any failure to
				// start Explorer is ignored.
				try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _gameDir + "\"") { UseShellExecute = false }); } catch (Exception) { }
			}) { ForeColor = CValue });
			return menu;
		}
		#endregion

		#region News
		/// <summary>Lit les news en arrière-plan, puis les vignettes une à une.</summary>
		void StartFeed()
		{
			// A background thread, so it never keeps the process alive after the window closes.
			new Thread(() => {
				FeedData data = FeedData.Fetch();
				Ui(() => {
					// Set even when the fetch failed, so the skeletons give way to the banner.
					_feedDone = true;
					if (data != null) {
						var old = _feed;
						_feed = data;
						// If rebuilding the background throws, the previous feed is restored.
						try { BuildStatic(); } catch (Exception) { _feed = old; }
					}
					Present();
					//Jamais l’erreur rouge : le launcher doit démarrer seul sans
					//l’API
				});
				// Thumbnails are fetched only when the feed itself came back.
				if (data == null) return;
				foreach (FeedCard card in data.Cards) { //vignettes en ordre
					// Fetched one at a time on this thread. Each success is assigned and redrawn
					// on the UI thread; a failed thumbnail leaves the placeholder in place.
					Bitmap img = FeedData.FetchThumb(card.Thumb, CardBox[0].Width - 2, ThumbH);
					if (img != null) Ui(() => { card.Image = img; Present(); });
				}
			}) { IsBackground = true }.Start();
		}
		#endregion

		#region Update
		/// <summary>Première passe de vérification (au chargement), passe « Vérifier/réparer ».</summary>
		void StartUpdate(bool forceRehash)
		{
			// A click on repair or retry while a pass is still running is ignored.
			if (_worker != null && _worker.IsAlive) return;

			// State is reset and redrawn before the worker starts, so stale errors and counters
			// vanish at once.
			_mode = PlayMode.Updating;
			_error = null;
			_done = _total = _fileDone = _fileSize = 0;
			_file = "";
			_phase = UpdatePhase.Checking;
			_status = "Recherche des mises à jour…";
			_dlClock = null;
			Present();

			_updater = new Updater(_gameDir);
			Updater u = _updater;
			//Les rappels d’un updater qui n’est plus le courant sont ignorés.
			_updater.OnStatus = s => Ui(() => {
				if (_updater != u) return;
				_status = s;
				Present();
			});
			// Counters restart at each phase change, and the download clock starts here so the
			// speed only counts download time.
			_updater.OnPhase = ph => Ui(() => {
				if (_updater != u) return;
				_phase = ph;
				_file = "";
				_fileDone = _fileSize = 0;
				_done = _total = 0;
				if (ph == UpdatePhase.Downloading) _dlClock = Stopwatch.StartNew();
				Present();
			});
			//Le fichier en cours est noté à part ; l’affichage suit la
			//progression, au plus toutes les 50 ms.
			long lastTick = 0;
			// Shared between the updater's file callback and its progress callback under a lock.
			// OnFile only records and never triggers a redraw.
			var cur = new FileProgress();
			_updater.OnFile = (path, done, size) => { lock (cur) { cur.Path = path; cur.Done = done; cur.Size = size; } };
			_updater.OnProgress = (done, total, detail) => {
				long now = Environment.TickCount;
				// Progress redraws are throttled to one per 50 ms, but a call with done ≥ total
				// always passes so the final state is shown.
				if (done < total && now - Interlocked.Read(ref lastTick) < 50) return;
				Interlocked.Exchange(ref lastTick, now);
				string p; long fd, fs;
				lock (cur) { p = cur.Path; fd = cur.Done; fs = cur.Size; }
				Ui(() => {
					if (_updater != u) return;
					_done = done;
					_total = total;
					_file = p ?? "";
					_fileDone = fd;
					_fileSize = fs;
					Present();
				});
			};

			_worker = new Thread(() => {
				try {
					// A Restarting outcome closes the launcher instead of going to Ready.
					if (u.Run(forceRehash) == Updater.Outcome.Restarting) { Ui(Close); return; }
					Ui(() => { _mode = PlayMode.Ready; _status = "Le jeu est à jour."; _file = ""; Present(); });
				} catch (OperationCanceledException) {
					// la form se ferme : rien à montrer
				} catch (Exception e) {
					// The message is built on the worker thread; the UI then switches to Retry,
					// shows the error on row 1 and opens a dialog.
					string msg = Updater.Explain(e);
					Ui(() => {
						_mode = PlayMode.Retry;
						_status = "La mise à jour a échoué.";
						_error = msg;
						Present();
						KDialog.Show(this, "La mise à jour a échoué", msg, true, "OK");
					});
				}
			}) { IsBackground = true };
			_worker.Start();
		}

		void Play()
		{
			try {
				// The client is started from the game folder with shell execute, which allows an
				// elevation prompt. The launcher closes only if the start succeeded.
				Process.Start(new ProcessStartInfo(Path.Combine(_gameDir, "metin2client.exe")) {
					WorkingDirectory = _gameDir,
					UseShellExecute = true
				});
				Close();
			} catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) {
				//refus de l’invite d’élévation : rien, on reste ouvert.
			} catch (Exception ex) {
				// Any other failure is shown in a dialog and the window stays open.
				KDialog.Show(this, "Le jeu n'a pas démarré", "Impossible de lancer le jeu : " + ex.Message, true, "OK");
			}
		}
		#endregion

		/// <summary>
		/// Dark colours for the settings menu: background, border and the selected item.
		/// </summary>
		sealed class DarkColors : ProfessionalColorTable
		{
			public override Color ToolStripDropDownBackground { get { return Color.FromArgb(20, 24, 33); } }
			public override Color MenuBorder { get { return Color.FromArgb(58, 68, 86); } }
			public override Color MenuItemSelected { get { return Color.FromArgb(34, 42, 58); } }
			public override Color MenuItemBorder { get { return Color.FromArgb(90, 140, 175); } }
			public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(34, 42, 58); } }
			public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(34, 42, 58); } }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				// Disposes the background bitmap and the menu this form created.
				if (_static != null) _static.Dispose();
				_menu.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>Dossier d’installation : choix, dossier final, erreur éventuelle,
	/// dossier existant, espace libre et lecteur.</summary>
	sealed class InstallTarget
	{
		/// <summary>
		/// Per the summary: the chosen folder, the final folder and an error message, if any.
		/// </summary>
		public string Chosen, Final, Error;
		public bool Existing;
		/// <summary>
		/// Starts at -1, with Drive empty, until the fields are filled in.
		/// </summary>
		public long FreeBytes = -1;
		public string Drive = "";
	}
}
