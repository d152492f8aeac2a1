// Stand-in for Unity physics: box colliders and rays cast against them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Component
{
    public bool enabled = true, isTrigger;
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;

    // Slab test in the box's local space; a ray that starts inside the box misses it.
    internal bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit)
    {
        hit = default;
        var start = transform.InverseTransformPoint(origin);
        var local = start - center;
        var step = transform.InverseTransformPoint(origin + direction) - start;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        var axis = 0;
        for (var i = 0; i < 3; i++)
        {
            var half = size[i] / 2;
            if (Math.Abs(step[i]) < 1e-8f) { if (Math.Abs(local[i]) > half) return false; continue; }
            float a = (-half - local[i]) / step[i], b = (half - local[i]) / step[i];
            if (a > b) (a, b) = (b, a);
            if (a > near) (near, axis) = (a, i);
            far = Math.Min(far, b);
        }
        if (near > far || near < 0) return false;
        var normal = Vector3.zero;
        normal[axis] = -Math.Sign(step[axis]);
        hit = new RaycastHit { distance = near, normal = (transform.rotation * normal).normalized };
        return true;
    }
}

public struct RaycastHit
{
    public float distance;
    public Vector3 normal;
}

public static class Physics
{
    // Every enabled box collider on an active object in the mask that the ray enters within maxDistance.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        direction = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            if (box.enabled && (layerMask & 1 << box.gameObject.layer) != 0 && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                && box.Raycast(origin, direction, out var hit) && hit.distance <= maxDistance) hits.Add(hit);
        return hits.ToArray();
    }
}
