using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace M2Launcher
{
	/// <summary>Une carte de news.</summary>
	sealed class FeedCard
	{
		public string Label { get; set; }
		public string Date { get; set; }  //aaaa-MM-jj
		public string Title { get; set; }
		public string Url { get; set; }   //chemin du site
		public string Thumb { get; set; } //adresse de la vignette
		[ScriptIgnore] public Bitmap Image { get; set; }
	}

	/// <summary>Le flux du launcher : news, promo, liens.</summary>
	sealed class FeedData
	{
		public List<FeedCard> Cards { get; set; }
		public string PromoTitle { get; set; }
		public string PromoSub { get; set; }
		public string PromoUrl { get; set; }
		public string Discord { get; set; }
		public string Site { get; set; }

		/// <summary>Le flux lu sur le serveur, ou null au moindre échec.</summary>
		public static FeedData Fetch()
		{
			try {
				string json;
				using (var wc = new WebClient { Encoding = Encoding.UTF8 })
					json = wc.DownloadString(Updater.Server + "/feed.json");
				FeedData d = new JavaScriptSerializer().Deserialize<FeedData>(json);
				if (d != null && d.Cards == null) d.Cards = new List<FeedCard>();
				return d;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>La vignette recadrée pour remplir width × height, ou null.</summary>
		public static Bitmap FetchThumb(string url, int width, int height)
		{
			try {
				byte[] data;
				using (var wc = new WebClient()) data = wc.DownloadData(url);
				using (var ms = new MemoryStream(data))
				using (var src = new Bitmap(ms)) {
					float k = Math.Max((float)width / src.Width, (float)height / src.Height);
					float w = src.Width * k, h = src.Height * k;
					var b = new Bitmap(width, height);
					using (var g = Graphics.FromImage(b)) {
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						g.DrawImage(src, (width - w) / 2, (height - h) / 2, w, h);
					}
					return b;
				}
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>Un chemin du site : un seul « / » en tête, sans schéma, hôte,
		/// barre inverse ni « .. ».</summary>
		public static bool IsSitePath(string path)
		{
			return path != null && path.StartsWith("/", StringComparison.Ordinal)
			    && !path.StartsWith("//", StringComparison.Ordinal)
			    && path.IndexOf('\\') < 0 && !path.Contains("..") && !path.Contains("://");
		}

		/// <summary>Une invitation Discord en https.</summary>
		public static bool IsDiscord(string url)
		{
			return url != null
			    && Regex.IsMatch(url, @"^https://(discord\.gg/|discord\.com/invite/)[A-Za-z0-9-]+/?\z");
		}
	}
}
