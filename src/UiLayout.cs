/*
 * Holds the design-space rectangles that the launcher, install and dialog windows draw images at
 * and test clicks against, on a 1068 by 620 canvas. Each rectangle is x, y, width, height in the
 * units the forms use after Scale, and the normal, hover and pressed images of one control often
 * share a single rectangle so they land on the same spot.
 */
using System.Drawing;

namespace M2Launcher
{
    /// <summary>Zones cliquables et posees de la fenetre du launcher.</summary>
    internal static class UiLayout
    {
        /// <summary>
        /// Canvas size that InstallForm passes to its base; e.g. Hero ends exactly at the right
        /// edge, since 527 + 541 = 1068.
        /// </summary>
        public const int Width = 1068;
        public const int Height = 620;

        public static readonly Rectangle Avatar = new Rectangle(70, 252, 64, 56);

        /// <summary>
        /// Empty and full bars share one rectangle so the filled image lies exactly over the empty
        /// one; each End rectangle sits inside its bar row.
        /// </summary>
        public static readonly Rectangle Bar1Empty = new Rectangle(41, 508, 607, 16);
        public static readonly Rectangle Bar1End = new Rectangle(332, 508, 63, 16);
        public static readonly Rectangle Bar1Full = new Rectangle(41, 508, 607, 16);
        public static readonly Rectangle Bar2Empty = new Rectangle(41, 559, 607, 16);
        public static readonly Rectangle Bar2End = new Rectangle(479, 559, 76, 16);
        public static readonly Rectangle Bar2Full = new Rectangle(41, 559, 607, 16);

        /// <summary>
        /// Sized for KDialog, whose window takes this width and height; its origin is 0,0 because
        /// the frame fills that window.
        /// </summary>
        public static readonly Rectangle DlgFrame = new Rectangle(0, 0, 575, 348);
        public static readonly Rectangle Frame = new Rectangle(0, 40, 958, 580);
        public static readonly Rectangle Hero = new Rectangle(527, 44, 541, 558);

        /// <summary>
        /// Each icon sits inside its Sb button slot, e.g. IcClose at 771, 55 is 4 units right of
        /// and below SbClose at 767, 51; hover and normal icons share one rectangle.
        /// </summary>
        public static readonly Rectangle IcClose = new Rectangle(771, 55, 29, 30);
        public static readonly Rectangle IcCloseHover = new Rectangle(771, 55, 29, 30);
        public static readonly Rectangle IcDiscord = new Rectangle(12, 58, 30, 26);
        public static readonly Rectangle IcDiscordHover = new Rectangle(12, 58, 30, 26);
        public static readonly Rectangle IcMin = new Rectangle(728, 62, 26, 16);
        public static readonly Rectangle IcMinHover = new Rectangle(728, 62, 26, 16);
        public static readonly Rectangle IcSettings = new Rectangle(683, 56, 26, 28);
        public static readonly Rectangle IcSettingsHover = new Rectangle(683, 56, 26, 28);
        public static readonly Rectangle IcSite = new Rectangle(58, 56, 28, 28);
        public static readonly Rectangle IcSiteHover = new Rectangle(58, 56, 28, 28);

        public static readonly Rectangle LblInstall = new Rectangle(771, 525, 104, 21);
        /// <summary>
        /// The disabled label is larger than LblInstall and starts higher and further left, so it
        /// is drawn on its own rather than in the enabled label's place.
        /// </summary>
        public static readonly Rectangle LblInstallOff = new Rectangle(757, 511, 132, 49);
        public static readonly Rectangle LblMore = new Rectangle(557, 412, 75, 12);
        public static readonly Rectangle LblPlay = new Rectangle(768, 525, 66, 25);
        public static readonly Rectangle LblRetry = new Rectangle(771, 521, 106, 25);
        public static readonly Rectangle LblUpdating = new Rectangle(757, 508, 147, 55);

        public static readonly Rectangle Logo = new Rectangle(268, 6, 390, 200);

        public static readonly Rectangle MoreHover = new Rectangle(533, 392, 122, 56);
        public static readonly Rectangle MoreNormal = new Rectangle(533, 392, 122, 56);
        public static readonly Rectangle MorePressed = new Rectangle(533, 392, 122, 56);

        public static readonly Rectangle NewsSep = new Rectangle(322, 219, 280, 11);
        public static readonly Rectangle NewsSqBot = new Rectangle(39, 415, 7, 7);
        public static readonly Rectangle NewsSqTop = new Rectangle(39, 221, 7, 7);

        public static readonly Rectangle PlayHover = new Rectangle(669, 486, 254, 89);
        public static readonly Rectangle PlayIcon = new Rectangle(664, 465, 133, 132);
        public static readonly Rectangle PlayNormal = new Rectangle(669, 486, 254, 89);
        public static readonly Rectangle PlayPressed = new Rectangle(669, 486, 254, 89);
        /// <summary>
        /// Covers both PlayIcon and PlayNormal, spanning 664 to 923 across and 465 to 597 down, so
        /// the disabled image replaces the whole play area.
        /// </summary>
        public static readonly Rectangle PlayUpdating = new Rectangle(664, 465, 259, 132);

        public static readonly Rectangle PromoHover = new Rectangle(41, 137, 206, 60);
        public static readonly Rectangle PromoIcon = new Rectangle(33, 129, 81, 72);
        public static readonly Rectangle PromoNormal = new Rectangle(41, 137, 206, 60);
        public static readonly Rectangle PromoPressed = new Rectangle(41, 137, 206, 60);

        /// <summary>
        /// Side buttons are 36 by 38; the background rectangles sit at the origin, carrying the
        /// size without a position.
        /// </summary>
        public static readonly Rectangle SbBg = new Rectangle(0, 0, 36, 38);
        public static readonly Rectangle SbBghover = new Rectangle(0, 0, 36, 38);
        public static readonly Rectangle SbClose = new Rectangle(767, 51, 36, 38);
        public static readonly Rectangle SbDiscord = new Rectangle(9, 51, 36, 38);
        public static readonly Rectangle SbMin = new Rectangle(723, 51, 36, 38);
        /// <summary>
        /// The settings, minimize and close slots are 45 and 44 units apart; InstallForm reuses the
        /// settings and minimize slots for its own minimize and close.
        /// </summary>
        public static readonly Rectangle SbSettings = new Rectangle(678, 51, 36, 38);
        public static readonly Rectangle SbSite = new Rectangle(54, 51, 36, 38);

        public static readonly Rectangle Separator = new Rectangle(41, 452, 606, 11);

        /// <summary>
        /// InstallForm takes only X and Y from TxtBar1Left and TxtBar2Left, as the start of its
        /// help and footer text.
        /// </summary>
        public static readonly Rectangle TxtBar1Left = new Rectangle(42, 486, 288, 14);
        public static readonly Rectangle TxtBar1Right = new Rectangle(523, 488, 124, 12);
        public static readonly Rectangle TxtBar2Left = new Rectangle(41, 535, 90, 14);
        public static readonly Rectangle TxtBar2Right = new Rectangle(452, 536, 195, 13);
        public static readonly Rectangle TxtMore = new Rectangle(565, 413, 64, 9);
        public static readonly Rectangle TxtNewsBody = new Rectangle(72, 330, 563, 59);
        public static readonly Rectangle TxtNewsMeta = new Rectangle(149, 287, 150, 12);
        public static readonly Rectangle TxtNewsTitle = new Rectangle(149, 263, 411, 15);
        public static readonly Rectangle TxtPlay = new Rectangle(774, 528, 103, 13);
        public static readonly Rectangle TxtPromoSub = new Rectangle(105, 171, 79, 7);
        public static readonly Rectangle TxtPromoTitle = new Rectangle(105, 153, 131, 11);
    }
}
