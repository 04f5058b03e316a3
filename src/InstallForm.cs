/*
 * Runs the install window: a pre-filled folder field, two shortcut checkboxes and an install
 * button, with clicks and keys turned into changes of the current InstallTarget. The target comes
 * from Install.Resolve, which is called again whenever the folder or the announced patch size
 * changes, so Render always reads the latest _t. Once the window is shown, FetchSize reads the
 * manifest on a background thread, then stores _required and _version, re-resolves and calls
 * Present inside the delegate passed to Ui. Render draws a prebuilt background bitmap, then
 * everything that depends on hover, press, target or error state. Install.Run is reached only
 * through Activate, after a last re-resolve and the CanInstall check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace M2Launcher
{
    /// <summary>
    /// Fenetre d'installation : chemin du dossier pre-rempli, deux cases a cocher
    /// (Bureau / menu Demarrer) et un bouton INSTALLER.
    /// </summary>
    internal sealed class InstallForm : LayeredForm
    {
        /// <summary>
        /// Hit ids returned by HitTestDesign and passed to Clickable and Activate; 0 means no zone,
        /// so none of these may be 0.
        /// </summary>
        const int HDiscord = 1, HSite = 2, HMin = 3, HClose = 4;
        const int HBrowse = 5, HDesktop = 6, HStartMenu = 7, HInstall = 8;

        /// <summary>
        /// Design-space rectangles for the folder field, the browse button and the two checkbox
        /// squares; the field and the button share y 262 and height 36, and the two boxes are 26
        /// units apart.
        /// </summary>
        static readonly Rectangle Field = new Rectangle(72, 262, 430, 36);
        static readonly Rectangle Browse = new Rectangle(514, 262, 118, 36);
        static readonly Rectangle Check1 = new Rectangle(72, 366, 15, 15);
        static readonly Rectangle Check2 = new Rectangle(72, 392, 15, 15);

        /// <summary>
        /// The window has no settings button, so minimize is drawn in the settings slot and close
        /// in the minimize slot; Render moves each icon with Shift from its usual slot into the new
        /// one.
        /// </summary>
        static readonly Rectangle SlotMin = UiLayout.SbSettings;
        static readonly Rectangle SlotClose = UiLayout.SbMin;

        readonly Font _f11, _f13, _fSemi10, _fBold11, _fBold18;
        /// <summary>
        /// Frame, artwork and fixed text, drawn once by BuildStatic and reused by every Render;
        /// released in Dispose.
        /// </summary>
        Bitmap _static;
        /// <summary>
        /// Current resolved target; each call to Install.Resolve replaces it as a whole.
        /// </summary>
        InstallTarget _t;

        int _version;                  // 0 tant que le serveur ne repond pas
        string _runError;              // erreur renvoyee par Install.Run
        /// <summary>
        /// Set only after Install.Run returns without throwing; from then on install, browse and
        /// both checkboxes are locked.
        /// </summary>
        bool _done;
        bool _desktop = true, _startMenu = true;

        /// Taille totale du patch annoncee par le serveur. -1 = calcul en cours,
        /// -2 = le serveur est injoignable.
        long _required = -1;

        /// <summary>
        /// The first Resolve runs with _required still -1, so the size line reads as pending until
        /// FetchSize reports; FetchSize starts on Shown, once the window is on screen.
        /// </summary>
        public InstallForm() : base(UiLayout.Width, UiLayout.Height, null)
        {
            ShowInTaskbar = true;
            Text = "Installation de Evsaria2";

            _f11 = Res.Font("Regular", 11f);
            _f13 = Res.Font("Regular", 13f);
            _fSemi10 = Res.Font("SemiBold", 10f);
            _fBold11 = Res.Font("Bold", 11f);
            _fBold18 = Res.Font("Bold", 18f);

            _t = Install.Resolve(Install.DefaultDir(), _required);
            BuildStatic();
            Shown += delegate { FetchSize(); };
        }

        /// <summary>
        /// Taille reelle du patch : on lit exactement les memes entrees que celles
        /// que le launcher telechargera, pour que ce que l'on annonce et ce que l'on
        /// prend soient le meme chiffre.
        /// </summary>
        void FetchSize()
        {
            // A background thread keeps a slow server from blocking the UI and does not keep the
            // process alive after the window closes.
            new Thread(delegate ()
            {
                // -2 stays if FetchVerifiedManifest throws, which Render shows as an unreachable
                // server; total is reset to 0 only once a manifest is in hand.
                var total = -2L;
                var version = 0;
                try
                {
                    var m = Updater.FetchVerifiedManifest();
                    total = 0;
                    // Sums the size of every file in the manifest, e.g. files of 300 and 200 bytes
                    // give 500.
                    foreach (var f in m.Files) total += f.Size;
                    version = m.Version;
                }
                catch (Exception) { /* serveur injoignable : on reste sur l'inconnu */ }

                // Fields that Render reads are written only inside the delegate passed to Ui, not
                // on this worker thread.
                Ui(delegate
                {
                    _required = total;
                    _version = version;
                    // Re-resolved with the same Chosen folder because _required is one of
                    // Resolve's inputs.
                    _t = Install.Resolve(_t.Chosen, _required);
                    Present();
                });
            })
            { IsBackground = true }.Start();
        }

        void BuildStatic()
        {
            // Premultiplied 32-bit ARGB at the window's pixel size, cleared to transparent so
            // everything outside the frame stays see-through.
            var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Quality(g);
                g.Clear(Color.Transparent);
                // Scale is applied before drawing so the design coordinates below match those
                // Render uses after its own Scale call.
                Scale(g);

                DrawImg(g, "frame", UiLayout.Frame);
                DrawImg(g, "hero", UiLayout.Hero);
                DrawImg(g, "logo", UiLayout.Logo);
                DrawImg(g, "news_sep", UiLayout.NewsSep);
                DrawImg(g, "news_sq_top", UiLayout.NewsSqTop);
                DrawImg(g, "news_sq_bot", UiLayout.NewsSqBot);
                DrawImg(g, "separator", UiLayout.Separator);

                // The title is drawn twice: a 150-alpha black copy one unit down and right acts as
                // a shadow under the real one.
                Draw(g, "INSTALLATION", _fBold18, Color.FromArgb(150, 0, 0, 0), 43, 144);
                Draw(g, "INSTALLATION", _fBold18, CTitle, 42, 143);
                Draw(g, "Choisis le dossier du jeu,", _f13, CBody, 42, 172);
                Draw(g, "puis clique sur INSTALLER.", _f13, CBody, 42, 192);

                Draw(g, "DOSSIER D'INSTALLATION", _fSemi10, CLabel, Field.X, 246);
            }
            _static = bmp;
        }

        /// <summary>
        /// Install is allowed while the target has no error and nothing has been installed yet;
        /// Render, Clickable, OnKeyDown and Activate all go through this.
        /// </summary>
        bool CanInstall { get { return _t.Error == null && !_done; } }

        protected override void Render(Graphics g)
        {
            // The static bitmap is blitted before Scale because it was already built at the
            // window's pixel size.
            g.DrawImageUnscaled(_static, 0, 0);
            Scale(g);

            DrawSmall(g, UiLayout.SbDiscord, "ic_discord", HDiscord, UiLayout.IcDiscord, UiLayout.IcDiscordHover);
            DrawSmall(g, UiLayout.SbSite, "ic_site", HSite, UiLayout.IcSite, UiLayout.IcSiteHover);
            DrawSmall(g, SlotMin, "ic_min", HMin,
                Shift(UiLayout.IcMin, UiLayout.SbMin, SlotMin), Shift(UiLayout.IcMinHover, UiLayout.SbMin, SlotMin));
            DrawSmall(g, SlotClose, "ic_close", HClose,
                Shift(UiLayout.IcClose, UiLayout.SbClose, SlotClose), Shift(UiLayout.IcCloseHover, UiLayout.SbClose, SlotClose));

            using (var field = new SolidBrush(Color.FromArgb(235, 11, 13, 18)))
                g.FillRectangle(field, Field);
            // Field hits also map to HBrowse, so hovering either the field or the button lights
            // the field border.
            using (var stroke = new Pen(HotId == HBrowse ? Color.FromArgb(110, 170, 205) : Color.FromArgb(58, 68, 86)))
                g.DrawRectangle(stroke, Field.X, Field.Y, Field.Width - 1, Field.Height - 1);

            using (var sep = new Pen(Color.FromArgb(120, 0, 0, 0)))
                g.DrawLine(sep, Field.X + 1, Field.Y + 1, Field.Right - 2, Field.Y + 1);

            // The path is shortened to the field width minus 24, leaving 12 units of padding on
            // each side.
            Draw(g, EllipsizePath(g, _t.Chosen, _f13, Field.Width - 24), _f13, CValue, Field.X + 12, Field.Y + 13);

            DrawTextButton(g, Browse, "PARCOURIR", _fBold11, HBrowse, !_done);

            var note = 316f;
            // An existing install wins; otherwise Final is shown only when it differs from Chosen,
            // ignoring case and one trailing backslash, e.g. Chosen C:\Jeux\ and Final C:\Jeux
            // count as equal and give the third message.
            if (_t.Existing)
                Parts(g, _f13, Field.X, note, false,
                    P("Installation existante détectée : ", CLabel), P("le launcher la vérifiera et la complétera.", CValue));
            else if (_t.Final != null && !string.Equals(_t.Final, _t.Chosen.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                Parts(g, _f13, Field.X, note, false,
                    P("Le jeu sera installé dans : ", CLabel), P(EllipsizePath(g, _t.Final, _f13, 380), CValue));
            else
                Parts(g, _f13, Field.X, note, false,
                    P("Le jeu sera installé dans ce dossier.", CLabel));

            // -1 reads as pending and any other negative, in practice -2, as an unreachable
            // server; e.g. -2 fails the -1 test and lands on the second branch.
            var space = new List<KeyValuePair<string, Color>>();
            space.Add(P("Espace requis : ", CLabel));
            if (_t.Existing) space.Add(P("seulement ce qui manque", CValue));
            else if (_required == -1) space.Add(P("calcul…", CValue));
            else if (_required < 0) space.Add(P("inconnu (serveur injoignable)", CValue));
            else space.Add(P("≈ " + Updater.FormatSize(_required), CIce));

            // Free space is added only when it is known, i.e. non-negative; the drive name loses
            // its trailing colon for display.
            if (_t.FreeBytes >= 0)
            {
                space.Add(P("   ·   Disponible sur le disque " + _t.Drive.TrimEnd(':') + " : ", CLabel));
                space.Add(P(Updater.FormatSize(_t.FreeBytes), CIce));
            }
            Parts(g, _f13, Field.X, 340, false, space.ToArray());

            DrawCheck(g, Check1, _desktop, HDesktop, "Créer un raccourci sur le Bureau");
            DrawCheck(g, Check2, _startMenu, HStartMenu, "Ajouter Evsaria2 au menu Démarrer");

            var bodyL = UiLayout.TxtBar1Left;
            var footL = UiLayout.TxtBar2Left;
            // A failure from Install.Run takes precedence over the target's own error; either one
            // replaces the two help lines.
            var err = _runError ?? _t.Error;
            if (err != null)
            {
                var lines = Wrap(g, err, _f13, 590, 2);
                for (var i = 0; i < lines.Count; i++)
                    Draw(g, lines[i], _f13, CError, bodyL.X, bodyL.Y + i * 22);
            }
            else
            {
                Draw(g, "Le jeu se télécharge juste après, dans la fenêtre du launcher. Il reprend là où il s'est", _f13, CLabel, bodyL.X, bodyL.Y);
                Draw(g, "arrêté si la connexion coupe.", _f13, CLabel, bodyL.X, bodyL.Y + 22);
            }

            var foot = "Pour désinstaller : supprime simplement le dossier du jeu.";
            // The version is appended only once FetchSize has stored a non-zero value.
            if (_version > 0)
                Parts(g, _f13, footL.X, footL.Y + 12, false, P(foot + "   ·   Version ", CLabel), P(_version.ToString(), CValue));
            else Draw(g, foot, _f13, CLabel, footL.X, footL.Y + 12);

            if (CanInstall)
            {
                // The pressed image is used only while the button is held and the pointer is still
                // over it; the label then drops one unit to match.
                var img = PressedId == HInstall && HotId == HInstall ? "pressed" : HotId == HInstall ? "hover" : "normal";
                DrawImg(g, "play_" + img, UiLayout.PlayNormal);
                DrawImg(g, "play_icon", UiLayout.PlayIcon);
                var lbl = UiLayout.LblInstall;
                DrawImg(g, "lbl_install",
                    PressedId == HInstall && HotId == HInstall
                        ? new Rectangle(lbl.X, lbl.Y + 1, lbl.Width, lbl.Height) : lbl);
            }
            else
            {
                // Disabled state: one image covers the whole play area, with no hover or press
                // variants.
                DrawImg(g, "play_updating", UiLayout.PlayUpdating);
                DrawImg(g, "lbl_install_off", UiLayout.LblInstallOff);
            }
        }

        /// <summary>
        /// Draws a filled square whose border lights up on hover, a three-point tick inside the
        /// 15-unit box when checked, and the label 10 units to the right.
        /// </summary>
        void DrawCheck(Graphics g, Rectangle box, bool on, int id, string label)
        {
            var hot = HotId == id;
            using (var bg = new SolidBrush(Color.FromArgb(235, 14, 17, 24)))
                g.FillRectangle(bg, box);
            using (var border = new Pen(hot ? Color.FromArgb(127, 214, 255) : Color.FromArgb(90, 102, 122)))
                g.DrawRectangle(border, box.X, box.Y, box.Width - 1, box.Height - 1);
            if (on)
                using (var tick = new Pen(CIce, 2) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawLines(tick, new[]
                    {
                        new PointF(box.X + 3.5f, box.Y + 7.5f),
                        new PointF(box.X + 6.5f, box.Y + 10.5f),
                        new PointF(box.X + 11.5f, box.Y + 4f)
                    });
            Draw(g, label, _f13, hot ? CTitle : CValue, box.Right + 10, box.Y + 3);
        }

        /// <summary>
        /// Checks run in order, so where zones overlap the earlier one wins; checkbox zones reach 4
        /// units around each box and 280 wide to take in the label, e.g. Check1 covers x 68 to 348
        /// and y 362 to 385.
        /// </summary>
        protected override int HitTestDesign(Point p)
        {
            if (UiLayout.SbDiscord.Contains(p)) return HDiscord;
            if (UiLayout.SbSite.Contains(p)) return HSite;
            if (SlotMin.Contains(p)) return HMin;
            if (SlotClose.Contains(p)) return HClose;
            // Clicking the path field opens the folder picker, just like the browse button.
            if (Browse.Contains(p) || Field.Contains(p)) return HBrowse;
            if (new Rectangle(Check1.X - 4, Check1.Y - 4, 280, Check1.Height + 8).Contains(p)) return HDesktop;
            if (new Rectangle(Check2.X - 4, Check2.Y - 4, 280, Check2.Height + 8).Contains(p)) return HStartMenu;
            if (Inset(UiLayout.PlayNormal, 6).Contains(p)) return HInstall;
            return 0;
        }

        /// <summary>
        /// Id 0 is never clickable; install follows CanInstall, and the folder and checkbox zones
        /// lock once the install is done.
        /// </summary>
        protected override bool Clickable(int id)
        {
            if (id == HInstall) return CanInstall;
            if (id == HBrowse || id == HDesktop || id == HStartMenu) return !_done;
            return id != 0;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter installs only when it is allowed, while Escape always closes.
            if (e.KeyCode == Keys.Return && CanInstall) Activate(HInstall);
            else if (e.KeyCode == Keys.Escape) Close();
        }

        protected override void Activate(int id)
        {
            switch (id)
            {
                case HDiscord: Links.Open("https://discord.gg/launcher-community"); break;
                case HSite: Links.Open("http://203.0.113.10/"); break;
                case HMin: WindowState = FormWindowState.Minimized; break;
                case HClose: Close(); break;

                // The toggles change only the local flags; they are read once, when Install.Run is
                // called.
                case HDesktop: _desktop = !_desktop; Present(); break;
                case HStartMenu: _startMenu = !_startMenu; Present(); break;

                case HBrowse:
                    {
                        // The picker opens at the resolved final folder when there is one, else at
                        // the chosen folder; a cancelled pick (null) keeps the current target and
                        // error.
                        var picked = FolderPicker.Pick(Handle, _t.Final ?? _t.Chosen, "Choisis où installer Evsaria2");
                        if (picked != null)
                        {
                            // A new folder clears the earlier Run error so the target's own check
                            // is shown again.
                            _runError = null;
                            _t = Install.Resolve(picked, _required);
                        }
                        Present();
                        break;
                    }

                case HInstall:
                    {
                        // Resolved again right before installing so CanInstall judges the folder
                        // as it is now, not as it was when picked; if the check fails, only a
                        // repaint happens.
                        _t = Install.Resolve(_t.Chosen, _required);
                        if (!CanInstall) { Present(); return; }

                        try
                        {
                            // Only a UserException is caught and shown in the error line; _done
                            // and Close are reached only when Run returns.
                            Install.Run(_t, _desktop, _startMenu);
                            _done = true;
                            Close();
                        }
                        catch (UserException ex)
                        {
                            _runError = ex.Message;
                            Present();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// _static belongs to this form and is released only on a disposing call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _static != null) _static.Dispose();
            base.Dispose(disposing);
        }
    }
}
