namespace Zalritor.Net
{
    /// <summary>
    /// Who receives a raised event; All includes the sender.
    /// </summary>
    public enum RaiseEventTarget
    {
        All
    }
}
