// Stands in for the web browser package's TCP channel: the loopback port pair the game and the engine process talk over.
namespace VoltstroStudios.UnityWebBrowser.Communication
{
    public class TCPCommunicationLayer : CommunicationLayer
    {
        public int inPort = 5555;
        public int outPort = 5556;
    }
}
