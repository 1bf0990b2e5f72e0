/*
 * Plain serializable records for room traffic, grouped by suffix into Out and In types. They hold
 * public fields only, and their only behavior is the Vec3 and Quat converters to and from Unity's
 * Vector3 and Quaternion. Several fields are typed object, object[] or Dictionary<string, object>,
 * so their contents are set by whoever fills them, not by these types.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.Net.Colyseus.Wire
{
    /// <summary>
    /// Components are copied one to one in both directions.
    /// </summary>
    [Serializable]
    public struct Vec3
    {
        public float x, y, z;
        public static Vec3 From(Vector3 v) { return new Vec3 { x = v.x, y = v.y, z = v.z }; }
        public Vector3 ToUnity() { return new Vector3(x, y, z); }
    }

    /// <summary>
    /// No normalization happens, so a Quat built from a non-unit Quaternion round-trips unchanged.
    /// </summary>
    [Serializable]
    public struct Quat
    {
        public float x, y, z, w;
        public static Quat From(Quaternion q) { return new Quat { x = q.x, y = q.y, z = q.z, w = q.w }; }
        public Quaternion ToUnity() { return new Quaternion(x, y, z, w); }
    }

    [Serializable]
    public class InstantiateOut
    {
        public string prefabName;
        public Vec3 position;
        public Quat rotation;
        public object data;
    }

    [Serializable]
    public class DestroyOut
    {
        public int viewId;
    }

    [Serializable]
    public class RpcOut
    {
        public int viewId;
        public string methodName;
        public string target;
        /// <summary>
        /// Being nullable, targetActorId defaults to null rather than 0, so an unset target differs
        /// from actor 0.
        /// </summary>
        public int? targetActorId;
        public object[] args;
    }

    [Serializable]
    public class StreamOut
    {
        public int viewId;
        /// <summary>
        /// StreamSerializer.Encode produces this form, and it gives an empty string for a null or
        /// empty buffer.
        /// </summary>
        public string payload;         // base64(JSON(object[]))
    }

    [Serializable]
    public class SetRoomPropsOut
    {
        public Dictionary<string, object> props;
    }

    [Serializable]
    public class SetPlayerPropsOut
    {
        public int actorId;
        public Dictionary<string, object> props;
    }

    [Serializable]
    public class RaiseEventOut
    {
        public int code;
        public object content;
        public string target;
        public bool cache;
    }

    [Serializable]
    public class TransferOwnershipOut
    {
        public int viewId;
        public int newOwnerActorId;
    }

    [Serializable]
    public class WelcomeIn
    {
        public int actorNumber;
        public bool isMaster;
        public Dictionary<string, object> roomProps;
        public int maxPlayers;
        /// <summary>
        /// This RosterEntry is the class below, not RosterReconcile.RosterEntry, which is a struct
        /// of actor and network ids.
        /// </summary>
        public RosterEntry[] roster;
        /// <summary>
        /// Like RosterIn.master, this is nullable, so an unset master defaults to null rather than
        /// actor 0.
        /// </summary>
        public int? master;
        public ViewBacklogEntry[] viewBacklog;
        public CachedEventIn[] cachedEvents;
    }

    [Serializable]
    public class RosterEntry
    {
        public int actorId;
        public string sessionId;
        public string nickname;
        public Dictionary<string, object> props;
    }

    [Serializable]
    public class RosterIn
    {
        public RosterEntry[] players;
        public int? master;
        public int playerCount;
    }

    [Serializable]
    public class RoomStateIn
    {
        public Dictionary<string, object> props;
    }

    /// <summary>
    /// ViewBacklogEntry and SpawnIn share the same six fields. InstantiateOut has the same spawn
    /// fields minus viewId and ownerActorId.
    /// </summary>
    [Serializable]
    public class ViewBacklogEntry
    {
        public int viewId;
        public int ownerActorId;
        public string prefabName;
        public Vec3 position;
        public Quat rotation;
        public object data;
    }

    [Serializable]
    public class SpawnIn
    {
        public int viewId;
        public int ownerActorId;
        public string prefabName;
        public Vec3 position;
        public Quat rotation;
        public object data;
    }

    [Serializable]
    public class DespawnIn
    {
        public int viewId;
    }

    [Serializable]
    public class RpcIn
    {
        public int viewId;
        public string methodName;
        public object[] args;
        public int senderActorId;
    }

    [Serializable]
    public class StreamIn
    {
        public int viewId;
        public string payload;
        public int senderActorId;
    }

    /// <summary>
    /// CachedEventIn and EventIn carry identical fields, and WelcomeIn holds the cached ones as an
    /// array.
    /// </summary>
    [Serializable]
    public class CachedEventIn
    {
        public int code;
        public object content;
        public int senderActorId;
    }

    [Serializable]
    public class EventIn
    {
        public int code;
        public object content;
        public int senderActorId;
    }

    [Serializable]
    public class OwnershipIn
    {
        public int viewId;
        public int newOwnerActorId;
    }

    [Serializable]
    public class MasterSwitchedIn
    {
        public int newMasterActorId;
    }
}
