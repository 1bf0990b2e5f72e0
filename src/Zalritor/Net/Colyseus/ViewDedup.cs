/*
 * Works on view records keyed by owner actor. One check tells whether an actor already owns a view
 * other than the incoming one. The other lists every view an actor owned.
 */
using System.Collections.Generic;

namespace Zalritor.Net.Colyseus
{
    public static class ViewDedup
    {
        public readonly struct ViewInfo
        {
            public readonly int viewId;
            public readonly int ownerActorId;
            public ViewInfo(int viewId, int ownerActorId) { this.viewId = viewId; this.ownerActorId = ownerActorId; }
        }

        public static bool IsDuplicateRemoteSpawn(IEnumerable<ViewInfo> existingViews, int incomingViewId, int ownerActorId)
        {
            // Non-positive owners and a null list never count as duplicates. For example, with
            // existing (5, 2), incoming view 9 for actor 2 is a duplicate, while incoming view 5
            // is not.
            if (ownerActorId <= 0) return false;
            if (existingViews == null) return false;
            foreach (var v in existingViews)
            {
                if (v.viewId == incomingViewId) continue;
                if (v.ownerActorId == ownerActorId) return true;
            }
            return false;
        }

        public static List<int> ViewIdsOwnedByActor(IEnumerable<ViewInfo> views, int removedActorId)
        {
            var ids = new List<int>();
            if (removedActorId <= 0 || views == null) return ids;
            foreach (var v in views)
            {
                if (v.ownerActorId == removedActorId) ids.Add(v.viewId);
            }
            return ids;
        }
    }
}
