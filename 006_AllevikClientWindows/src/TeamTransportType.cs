namespace Allevik.Client.Windows
{
    /// <summary>
    /// How the team agent reaches the team server (App.TeamTransportType).
    /// </summary>
    public enum TeamTransportType
    {
        Auto
    }
}
