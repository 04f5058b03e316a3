/*
 * Shows a modal message window with a centered title, a wrapped message and a row of buttons, and
 * reports which one closed it. Show builds the dialog, runs ShowDialog and reads _result once the
 * window closes. The constructor lays the buttons out once, from measured label widths, into
 * _boxes, which Render and HitTestDesign then share. A click or key sets _result before Close;
 * button i has hit id HButton0 + i, so its result is i, while the close slot and Escape give -1.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace M2Launcher
{
    /// <summary>
    /// Fenetre modale habillee comme le launcher : titre, message et une rangee
    /// de boutons centree.
    /// </summary>
    internal sealed class KDialog : LayeredForm
    {
        /// <summary>
        /// Hit ids: 1 for the close slot and 10 + i for button i; 0 means no zone.
        /// </summary>
        const int HClose = 1, HButton0 = 10;

        static readonly Rectangle SlotClose = new Rectangle(512, 20, 36, 38);

        readonly string _title, _message;
        readonly string[] _buttons;
        readonly bool _error;
        readonly Font _f13, _fBold15, _fBold11;
        Rectangle[] _boxes;
        /// <summary>
        /// Stays -1 unless a button or Enter sets it, so closing the window any other way also
        /// yields -1.
        /// </summary>
        int _result = -1;

        KDialog(Form owner, string title, string message, bool error, string[] buttons)
            : base(UiLayout.DlgFrame.Width, UiLayout.DlgFrame.Height, owner)
        {
            _title = title; _message = message;
            _error = error;
            // An empty button list falls back to a single OK button, so there is always one to
            // click.
            _buttons = buttons.Length != 0 ? buttons : new[] { "OK" };

            _f13 = Res.Font("Regular", 13f);
            _fBold15 = Res.Font("Bold", 15f);
            _fBold11 = Res.Font("Bold", 11f);

            Text = title;
            // A dialog without an owner gets its own taskbar entry.
            ShowInTaskbar = owner == null;

            _boxes = new Rectangle[_buttons.Length];
            // A 1 by 1 bitmap provides a Graphics for measuring text before the window exists.
            using (var probe = new Bitmap(1, 1))
            using (var meas = Graphics.FromImage(probe))
            {
                var gap = 18;
                var totalW = 0;
                var mins = new int[_buttons.Length];
                for (var i = 0; i < _buttons.Length; i++)
                {
                    // Each button is its label width rounded up plus 48, but at least 130;
                    // neighbours are separated by an 18-unit gap.
                    mins[i] = Math.Max(130, (int)Math.Ceiling(Measure(meas, _buttons[i], _fBold11)) + 48);
                    totalW += mins[i] + (i > 0 ? gap : 0);
                }

                // The row is centered in the frame: e.g. widths 130 and 148 give 130 + 18 + 148 =
                // 296, so x starts at (575 - 296) / 2 = 139 and the second box at 287.
                var x = (UiLayout.DlgFrame.Width - totalW) / 2;
                for (var i = 0; i < _buttons.Length; i++)
                {
                    _boxes[i] = new Rectangle(x, 268, mins[i], 34);
                    x += mins[i] + gap;
                }
            }
        }

        /// <summary>Retourne l'index du bouton choisi, ou -1 pour la croix / Echap.</summary>
        public static int Show(Form owner, string title, string message, bool error, params string[] buttons)
        {
            // A hidden or disposed owner is dropped and the dialog opens on its own.
            if (owner != null && (owner.IsDisposed || !owner.Visible)) owner = null;

            using (var box = new KDialog(owner, title, message, error, buttons))
            {
                if (owner != null) box.ShowDialog(owner);
                else box.ShowDialog();
                // Read after ShowDialog returns, which follows Close, and before the using block
                // disposes the form.
                return box._result;
            }
        }

        protected override void Render(Graphics g)
        {
            Scale(g);
            DrawImg(g, "dlg_frame", UiLayout.DlgFrame);

            DrawSmall(g, SlotClose, "ic_close", HClose,
                Shift(UiLayout.IcClose, UiLayout.SbClose, SlotClose), Shift(UiLayout.IcCloseHover, UiLayout.SbClose, SlotClose));

            // The title is shortened to 440 units and centered; the black copy one unit down and
            // right is its shadow, and an error dialog colors the title with CError.
            var title = Ellipsize(g, _title, _fBold15, 440f);
            var tw = Measure(g, title, _fBold15);
            Draw(g, title, _fBold15, Color.FromArgb(150, 0, 0, 0), (UiLayout.DlgFrame.Width - tw) / 2 + 1, 75);
            Draw(g, title, _fBold15, _error ? CError : CTitle, (UiLayout.DlgFrame.Width - tw) / 2, 74);

            var sep = Res.Img("news_sep");
            g.DrawImage(sep, new Rectangle((UiLayout.DlgFrame.Width - sep.Width) / 2, 100, sep.Width, sep.Height));

            var lines = Wrap(g, _message, _f13, 470f, 6);
            // Each line is centered on its own width; top moves down 11, half of a 22-unit line,
            // for each line short of 6, e.g. 2 lines start at 128 + 44 = 172.
            var top = 128.0f + (6 - lines.Count) * 11;
            for (var i = 0; i < lines.Count; i++)
            {
                var w = Measure(g, lines[i], _f13);
                Draw(g, lines[i], _f13, CValue, (UiLayout.DlgFrame.Width - w) / 2, top + i * 22);
            }

            // Every button is drawn enabled with hit id HButton0 + i, matching HitTestDesign.
            for (var i = 0; i < _buttons.Length; i++)
                DrawTextButton(g, _boxes[i], _buttons[i], _fBold11, HButton0 + i, true);
        }

        protected override int HitTestDesign(Point p)
        {
            if (SlotClose.Contains(p)) return HClose;
            for (var i = 0; i < _boxes.Length; i++)
                if (_boxes[i].Contains(p)) return HButton0 + i;
            return 0;
        }

        protected override void Activate(int id)
        {
            // Close gives -1 and button id 10 + i gives i.
            _result = id == HClose ? -1 : id - HButton0;
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Entree = premier bouton, Echap = -1.
            if (e.KeyCode == Keys.Return) { _result = 0; Close(); }
            else if (e.KeyCode == Keys.Escape) { _result = -1; Close(); }
        }
    }
}
