using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace M2Launcher
{
	/// <summary>Les images PNG embarquées dans l’exe, et la typographie.</summary>
	static class Res
	{
		static readonly Dictionary<string, Bitmap> _imgs = new Dictionary<string, Bitmap>();

		/// <summary>L’image res\name.png, lue une fois puis gardée.</summary>
		public static Bitmap Img(string name)
		{
			lock (_imgs) {
				Bitmap b;
				if (_imgs.TryGetValue(name, out b)) return b;
				using (Stream s = typeof(Res).Assembly.GetManifestResourceStream(name + ".png")) {
					if (s == null) throw new FileNotFoundException("Image absente : " + name);
					using (var png = new Bitmap(s)) b = new Bitmap(png); //copie : le flux peut se fermer
				}
				_imgs[name] = b;
				return b;
			}
		}

		/// <summary>Police en pixels : "Regular", "SemiBold" ou "Bold". Segoe UI sous
		/// Windows ; ailleurs, la famille que le système lui substitue.</summary>
		public static Font Font(string style, float size)
		{
			if (style == "SemiBold") {
				var semi = new Font("Segoe UI Semibold", size, FontStyle.Regular, GraphicsUnit.Pixel);
				if (semi.Name == "Segoe UI Semibold") return semi;
				semi.Dispose();
			}
			return new Font("Segoe UI", size, style == "Regular" ? FontStyle.Regular : FontStyle.Bold,
			                GraphicsUnit.Pixel);
		}
	}
}
