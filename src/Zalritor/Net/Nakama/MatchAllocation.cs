namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The result of AllocateMatch; callers must also handle a null allocation.
    /// </summary>
    public sealed class MatchAllocation
    {
    }
}
