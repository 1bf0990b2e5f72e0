namespace Zalritor.UI
{
    /// <summary>
    /// Which profile photo a request targets; each kind has its own size limit.
    /// </summary>
    public enum ProfileMediaKind
    {
        Avatar,
        Banner,
    }
}
