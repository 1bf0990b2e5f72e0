/*
 * Coarse connection phases; NetworkSession answers Disconnected while no provider is set.
 */
namespace Zalritor.Net
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
