using System;

namespace NorreTix
{
    /// <summary>
    /// Product identity.
    /// </summary>
    internal static class Product
    {
        public const string Name = "NorreTix";
        public const string Version = "1.1.1";
        public const string Copyright = "© 2026 Lorvatix Consulting Ltd.";
        /// <summary>Host displayed in Explorer and other UI surfaces.</summary>
        public const string SiteHost = "slideshow-app.example";

        /// <summary>Base URL for the promotional site.</summary>
        public const string SiteUrl = "https://slideshow-app.example";

        public const string PricingUrl = "https://slideshow-app.example/pricing";
        public const string HelpUrl = "https://slideshow-app.example/help";
        /// <summary>
        /// Trial length in whole days.
        /// </summary>
        public const int TrialDays = 14;

        /// <summary>
        /// Process.Start with a URL string hands it to the shell, which opens the default browser
        /// on .NET Framework. Any failure is swallowed, so callers get no signal that nothing
        /// opened.
        /// </summary>
        public static void OpenUrl(string url) {
            try { System.Diagnostics.Process.Start(url); } catch { }
        }
    }
}
