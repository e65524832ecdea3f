namespace Allevik.Client.Windows
{
    /// <summary>
    /// Keys of the application resources (App.xaml) that code looks up.
    /// </summary>
    public static class ResourceKeys
    {
        /// <summary>The text TeamSplashWindow shows while it negotiates with the team server.</summary>
        public const string TeamNegotiatingString = "TeamNegotiatingString";
    }
}
