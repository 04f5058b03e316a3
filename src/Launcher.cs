using System;
using System.Diagnostics;

namespace M2Launcher
{
    /// <summary>Zones cliquables de la fenetre d'accueil.</summary>
    internal enum Hot
    {
        None,
        Discord, Site, Settings, Min, Close,
        Promo, Card1, Card2, Card3, AllNews, Play
    }

    internal enum PlayMode { Updating, Ready, Retry }

    /// <summary>Etapes de la barre de mise a jour.</summary>
    internal enum UpdatePhase { Checking, Downloading, Installing }

    internal static class Links
    {
        /// Seules les adresses du site et de Discord sont ouvertes : une reponse du
        /// site ne doit pas pouvoir pointer n'importe quoi sur la machine du joueur.
        public static void Open(string url)
        {
            if (url == null) return;

            // Prefixes are compared ordinally, so an uppercase scheme or host is refused. Null and
            // refused urls, and a shell failure, are all ignored without error.
            if (!url.StartsWith("http://203.0.113.10/", StringComparison.Ordinal)
                && !url.StartsWith("https://launcher-site.example/", StringComparison.Ordinal)
                && !FeedData.IsDiscord(url))
                return;

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono (Debian) ne passe pas l'adresse a xdg-open : on l'appelle nous-memes.
                try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }); }
                catch (Exception) { /* navigateur absent */ }
            }
            catch (Exception) { /* navigateur absent */ }
        }
    }
}
