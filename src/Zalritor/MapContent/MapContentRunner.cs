/*
 * Empty component that hosts the map service's coroutines on a persistent object.
 */
using UnityEngine;
namespace Zalritor.MapContent {
    public sealed class MapContentRunner : MonoBehaviour { }
}
