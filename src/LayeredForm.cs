using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace M2Launcher
{
	/// <summary>Fenêtre sans bordure dessinée en entier dans un bitmap ARGB
	/// prémultiplié, puis posée par UpdateLayeredWindow. Les zones, le survol,
	/// l’appui et le glisser se calculent en coordonnées de maquette (96 ppp).</summary>
	abstract class LayeredForm : Form
	{
		//La palette sombre des fenêtres.
		protected static readonly Color CLabel  = Color.FromArgb(140, 152, 172);
		protected static readonly Color CTitle  = Color.FromArgb(238, 242, 247);
		protected static readonly Color CBody   = Color.FromArgb(186, 196, 210);
		protected static readonly Color CAccent = Color.FromArgb(110, 190, 235);
		protected static readonly Color CValue  = Color.FromArgb(218, 226, 236);
		protected static readonly Color CIce    = Color.FromArgb(160, 220, 255);
		protected static readonly Color CError  = Color.FromArgb(240, 98, 98);

		/// <summary>
		/// GenericTypographic drops the padding of the default format, so Measure matches what Draw
		/// paints. MeasureTrailingSpaces lets Parts place pieces that end in spaces.
		/// </summary>
		static readonly StringFormat Typo = MakeTypo();

		protected readonly float _scale; //ppp de l’écran / 96
		protected int HotId { get; private set; }     //zone survolée, 0 = aucune
		protected int PressedId { get; private set; } //zone tenue, 0 = aucune

		Bitmap _frame;        //la dernière image posée : OnPaint la recopie
		bool _layered = true; //faux quand user32 n’a pas UpdateLayeredWindow (Mono)
		bool _dragging;       //glisser à la main, sans user32
		Size _grip;           //pointeur − coin de la fenêtre

		protected LayeredForm(int designWidth, int designHeight, Form owner)
		{
			// The scale is read once from the screen. Example: 144 dpi gives 1.5, so a 400×300
			// design becomes 600×450.
			using (var g = Graphics.FromHwnd(IntPtr.Zero)) _scale = g.DpiX / 96f;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
			ClientSize = new Size((int)Math.Round(designWidth * _scale), (int)Math.Round(designHeight * _scale));
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
			         | ControlStyles.OptimizedDoubleBuffer, true);
		}

		protected override CreateParams CreateParams
		{
			get {
				CreateParams cp = base.CreateParams;
				// UpdateLayeredWindow needs WS_EX_LAYERED. The minimise box and system menu keep
				// taskbar minimising on a borderless window.
				cp.ExStyle |= Native.WS_EX_LAYERED;
				cp.Style |= Native.WS_MINIMIZEBOX | Native.WS_SYSMENU;
				return cp;
			}
		}

		protected abstract void Render(Graphics g);
		/// <summary>La zone sous un point de maquette ; 0 = aucune.</summary>
		protected abstract int HitTestDesign(Point p);
		protected virtual bool Clickable(int id) { return id != 0; }
		protected virtual void Activate(int id) { }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Present();
		}

		#region Affichage
		/// <summary>Redessine toute la fenêtre et la pose à l’écran.</summary>
		protected void Present()
		{
			if (IsDisposed) return;
			// UpdateLayeredWindow with AC_SRC_ALPHA takes premultiplied ARGB. A new bitmap is made
			// per frame, and the old one is disposed only after the swap.
			var b = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
			using (var g = Graphics.FromImage(b)) {
				Quality(g);
				// Pixels that Render leaves untouched stay fully transparent.
				g.Clear(Color.Transparent);
				Render(g);
			}
			if (_layered && IsHandleCreated) {
				try { UpdateLayered(b); }
				catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException) {
					// After the first failure the native call is never tried again.
					_layered = false; //Mono : on peint le même bitmap dans OnPaint
				}
			}
			if (_frame != null) _frame.Dispose();
			_frame = b;
			Invalidate();
		}

		void UpdateLayered(Bitmap b)
		{
			IntPtr screen = Native.GetDC(IntPtr.Zero);
			IntPtr mem = Native.CreateCompatibleDC(screen);
			// The background colour has alpha 0, so transparent pixels keep their alpha in the
			// HBITMAP.
			IntPtr hb = b.GetHbitmap(Color.FromArgb(0));
			IntPtr old = Native.SelectObject(mem, hb);
			try {
				// Each frame is posted at the window's current position and frame size.
				var dst = new Native.POINT(Left, Top);
				var size = new Native.SIZE(b.Width, b.Height);
				var src = new Native.POINT(0, 0);
				var blend = new Native.BLENDFUNCTION {
					BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 //AC_SRC_OVER, AC_SRC_ALPHA
				};
				Native.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src,
				                           0, ref blend, Native.ULW_ALPHA);
			} finally {
				// GDI order: the bitmap must leave the DC before DeleteObject can free it.
				Native.SelectObject(mem, old);
				Native.DeleteObject(hb);
				Native.DeleteDC(mem);
				Native.ReleaseDC(IntPtr.Zero, screen);
			}
		}

		/// <summary>
		/// Left empty so the background erase never paints over the frame.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) { }

		protected override void OnPaint(PaintEventArgs e)
		{
			if (_frame != null) e.Graphics.DrawImageUnscaled(_frame, 0, 0);
		}

		/// <summary>Exécute sur le fil de l’interface, tant que la fenêtre vit.</summary>
		protected void Ui(Action a)
		{
			try {
				// BeginInvoke throws without a handle. The inner IsDisposed check covers a form
				// closed between posting and running.
				BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) a(); }));
			} catch (InvalidOperationException) { //fenêtre fermée ou pas encore créée
			}
		}
		#endregion

		#region Pointeur
		/// <summary>
		/// Divides and truncates. Example: at 1.5, pixel (301, 151) becomes (200, 100).
		/// </summary>
		Point Design(Point p) { return new Point((int)(p.X / _scale), (int)(p.Y / _scale)); }

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// Fallback drag: the window follows the cursor, minus the offset recorded at the
			// press.
			if (_dragging) { Location = Cursor.Position - _grip; return; }
			int id = HitTestDesign(Design(e.Location));
			// Repaints only when the hovered zone changes.
			if (id == HotId) return;
			HotId = id;
			Present();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left) return;
			int id = HitTestDesign(Design(e.Location));
			if (id != 0) {
				// A zone that is not clickable neither presses nor starts a drag.
				if (!Clickable(id)) return;
				HotId = PressedId = id;
				Present();
				return;
			}
			//Hors des zones : la fenêtre se glisse comme par sa barre de titre.
			try {
				// Releasing capture and sending HTCAPTION hands the drag to the system, as a
				// title-bar press would.
				Native.ReleaseCapture();
				Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
			} catch (Exception x) when (x is EntryPointNotFoundException || x is DllNotFoundException) {
				_dragging = true;
				_grip = new Size(Cursor.Position.X - Left, Cursor.Position.Y - Top);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			_dragging = false;
			int pressed = PressedId;
			if (pressed == 0) return;
			PressedId = 0;
			// The zone under the release point decides, so releasing outside the pressed zone
			// cancels the click.
			HotId = HitTestDesign(Design(e.Location));
			Present();
			//Relâché sur la zone tenue : c’est un clic.
			if (HotId == pressed && Clickable(pressed)) Activate(pressed);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (HotId == 0) return;
			HotId = 0;
			Present();
		}
		#endregion

		#region Dessin en coordonnées de maquette
		protected static void Quality(Graphics g)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = PixelOffsetMode.HighQuality;
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit; //pas de ClearType sur l’alpha
		}

		protected void Scale(Graphics g) { g.ScaleTransform(_scale, _scale); }

		protected static void DrawImg(Graphics g, string name, Rectangle r) { g.DrawImage(Res.Img(name), r); }

		protected static void Draw(Graphics g, string text, Font f, Color c, float x, float y)
		{
			if (string.IsNullOrEmpty(text)) return;
			using (var b = new SolidBrush(c)) g.DrawString(text, f, b, x, y, Typo);
		}

		protected static float Measure(Graphics g, string text, Font f)
		{
			if (string.IsNullOrEmpty(text)) return 0;
			return g.MeasureString(text, f, PointF.Empty, Typo).Width;
		}

		/// <summary>Coupe aux mots sur maxLines lignes au plus ; la dernière finit
		/// par « … » si le texte déborde.</summary>
		protected static List<string> Wrap(Graphics g, string text, Font f, float width, int maxLines)
		{
			var lines = new List<string>();
			string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string line = "";
			for (int i = 0; i < words.Length; i++) {
				string next = line.Length == 0 ? words[i] : line + " " + words[i];
				// A line always takes its first word, even one wider than width, so every word is
				// placed.
				if (line.Length == 0 || Measure(g, next, f) <= width) { line = next; continue; }
				// The last allowed line receives all remaining words, and Ellipsize cuts them with
				// "…".
				if (lines.Count == maxLines - 1) {
					lines.Add(Ellipsize(g, string.Join(" ", line, string.Join(" ", words, i, words.Length - i)), f, width));
					return lines;
				}
				lines.Add(line);
				line = words[i];
			}
			if (line.Length > 0) lines.Add(Ellipsize(g, line, f, width));
			return lines;
		}

		/// <summary>Raccourcit par la fin avec « … » pour tenir dans width.</summary>
		protected static string Ellipsize(Graphics g, string text, Font f, float width)
		{
			text = text ?? "";
			if (Measure(g, text, f) <= width) return text;
			int n = text.Length;
			while (n > 0 && Measure(g, text.Substring(0, n).TrimEnd() + "…", f) > width) n--;
			return text.Substring(0, n).TrimEnd() + "…";
		}

		/// <summary>Raccourcit un chemin par le milieu : la racine et la fin restent.</summary>
		protected static string EllipsizePath(Graphics g, string path, Font f, float width)
		{
			path = path ?? "";
			if (Measure(g, path, f) <= width) return path;
			// The search starts at index 1, so "/home/x" keeps "/home/". With no separator, cut is
			// 0 and head is just "…".
			int cut = path.IndexOfAny(new[] { '\\', '/' }, 1) + 1; //« C:\ » ou « /home/ »
			string head = path.Substring(0, cut) + "…";
			// Tails are tried longest first, so the longest tail that fits wins, e.g.
			// "C:\…\Games\Evsaria2".
			for (int k = path.Length - cut - 1; k > 0; k--) {
				string s = head + path.Substring(path.Length - k);
				if (Measure(g, s, f) <= width) return s;
			}
			return Ellipsize(g, path, f, width);
		}

		/// <summary>Des morceaux de couleurs différentes à la suite ; alignRight :
		/// x est le bord droit.</summary>
		protected static void Parts(Graphics g, Font f, float x, float y, bool alignRight,
		                            params KeyValuePair<string, Color>[] parts)
		{
			if (alignRight)
				foreach (var p in parts) x -= Measure(g, p.Key, f);
			foreach (var p in parts) {
				Draw(g, p.Key, f, p.Value, x, y);
				x += Measure(g, p.Key, f);
			}
		}

		protected static KeyValuePair<string, Color> P(string text, Color c)
		{
			return new KeyValuePair<string, Color>(text, c);
		}

		protected static Rectangle Inset(Rectangle r, int d)
		{
			// A negative d grows the rectangle.
			return new Rectangle(r.X + d, r.Y + d, r.Width - 2 * d, r.Height - 2 * d);
		}

		/// <summary>Déplace un rectangle posé dans l’emplacement from vers l’emplacement to.</summary>
		protected static Rectangle Shift(Rectangle r, Rectangle from, Rectangle to)
		{
			return new Rectangle(r.X + to.X - from.X, r.Y + to.Y - from.Y, r.Width, r.Height);
		}

		/// <summary>Petit bouton carré : fond de l’emplacement, puis l’icône, les
		/// deux en version survol quand id est survolé.</summary>
		protected void DrawSmall(Graphics g, Rectangle slot, string icon, int id,
		                         Rectangle ic, Rectangle icHover)
		{
			bool hot = HotId == id;
			DrawImg(g, hot ? "sb_bghover" : "sb_bg", slot);
			DrawImg(g, hot ? icon + "_hover" : icon, hot ? icHover : ic);
		}

		/// <summary>Bouton encadré au texte centré : normal, survol, appuyé, inactif.</summary>
		protected void DrawTextButton(Graphics g, Rectangle r, string text, Font f, int id, bool enabled)
		{
			bool hot = enabled && HotId == id;
			// Shown as pressed only while the pointer stays over the held button. The text then
			// drops 1 px.
			bool down = hot && PressedId == id;
			Color fill = down ? Color.FromArgb(235, 12, 15, 21)
			           : hot ? Color.FromArgb(235, 30, 38, 52) : Color.FromArgb(235, 20, 24, 33);
			Color edge = !enabled ? Color.FromArgb(40, 46, 58)
			           : hot ? Color.FromArgb(110, 170, 205) : Color.FromArgb(58, 68, 86);
			using (var b = new SolidBrush(fill)) g.FillRectangle(b, r);
			using (var pen = new Pen(edge)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
			SizeF sz = g.MeasureString(text, f, PointF.Empty, Typo);
			Draw(g, text, f, !enabled ? Color.FromArgb(90, 98, 112) : hot ? CTitle : CValue,
			     r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2 + (down ? 1 : 0));
		}

		static StringFormat MakeTypo()
		{
			var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
			sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
			return sf;
		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && _frame != null) _frame.Dispose();
			base.Dispose(disposing);
		}
	}
}
