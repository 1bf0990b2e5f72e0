/*
 * Network behaviour type with no members of its own.
 */
using Zalritor.Net;
using UnityEngine;

namespace Zalritor
{
    public class mgNetBall : Zalritor.Net.NetworkBehaviour { }
}
