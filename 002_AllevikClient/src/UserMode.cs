/*
 * Two modes; Solo and Team are aliases equal to Single and Multiple.
 */
namespace Allevik.Client
{
    public enum UserMode
    {
        Single,
        Multiple,
        Solo = Single,
        Team = Multiple
    }
}
