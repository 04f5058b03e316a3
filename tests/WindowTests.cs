using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace M2Launcher.Tests
{
	public class WindowTests
	{
		internal const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>Opens a KDialog and, once it shows, does act on it.</summary>
		static int ShowAnd(Action<Form> act, params string[] buttons)
		{
			var t = new Timer { Interval = 50 };
			t.Tick += (a, b) => {
				Form f = Application.OpenForms.OfType<KDialog>().FirstOrDefault(x => x.Visible);
				if (f == null) return;
				t.Stop();
				act(f);
			};
			t.Start();
			return KDialog.Show(null, "Titre", "Message", false, buttons);
		}

		//Pointer events at a design point, as Windows Forms delivers them.
		static void Mouse(Form f, string ev, int x, int y)
		{
			float s = (float)typeof(LayeredForm).GetField("_scale", Hidden).GetValue(f);
			var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * s), (int)(y * s), 0);
			typeof(Control).GetMethod(ev, Hidden).Invoke(f, new object[] { e });
		}

		static void Click(Form f, int x, int y)
		{
			Mouse(f, "OnMouseMove", x, y);
			Mouse(f, "OnMouseDown", x, y);
			Mouse(f, "OnMouseUp", x, y);
		}

		internal static void Key(Form f, Keys k)
		{
			typeof(Control).GetMethod("OnKeyDown", Hidden).Invoke(f, new object[] { new KeyEventArgs(k) });
		}

		[Fact]
		public void DialogReturnsTheClickedButtonMinusOneForCrossOrEscapeAndZeroForEnter()
		{
			//Deux boutons de 130 px : x 148 et 296, y 268 à 302.
			Assert.Equal(1, ShowAnd(f => Click(f, 360, 285), "Non", "Oui"));
			Assert.Equal(0, ShowAnd(f => Click(f, 210, 285), "Non", "Oui"));
			Assert.Equal(-1, ShowAnd(f => Click(f, 530, 39), "OK"));
			Assert.Equal(-1, ShowAnd(f => Key(f, Keys.Escape), "OK", "Annuler"));
			Assert.Equal(0, ShowAnd(f => Key(f, Keys.Return), "OK", "Annuler"));
			//Pressed on a button, released away from it: no click.
			Assert.Equal(-1, ShowAnd(f => {
				Mouse(f, "OnMouseDown", 360, 285);
				Mouse(f, "OnMouseUp", 20, 200);
				Key(f, Keys.Escape);
			}, "Non", "Oui"));
		}
	}
}
