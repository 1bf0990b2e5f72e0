// Stand-in for Unity's LightProbeProxyVolume: a volume of light probes for large objects.
namespace UnityEngine
{
    public sealed class LightProbeProxyVolume : Behaviour
    {
    }
}
