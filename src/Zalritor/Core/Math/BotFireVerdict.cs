/*
 * Lists three fire decisions, with values pinned explicitly at 0, 1 and 2.
 */
namespace Zalritor.Core.Math
{
    public enum BotFireVerdict
    {
        Fire = 0,
        StaggerBlocked = 1,
        RollFailed = 2,
    }
}
