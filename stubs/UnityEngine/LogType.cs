// Stand-in for Unity's LogType enum.
namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
}
