namespace Allevik.Client.Windows
{
    /// <summary>
    /// The kinds of notice that take turns (Configuration.NotifyOfPro, NotifyOfTeam).
    /// </summary>
    public enum NoticeType
    {
        Pro,
        Team
    }
}
