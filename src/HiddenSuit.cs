/*
 * Keeps every renderer, collider and InteractTrigger under this object switched off, and puts back
 * their earlier state when the component is destroyed. Enforce rescans the children at most every
 * half second, or at once on enable or a child change. It records each component's original state
 * only the first time it is seen, then disables all cached components on every call. LateUpdate
 * calls it each frame, and the very late execution order makes that pass run after most other
 * scripts. OnDestroy restores from the four recorded dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SuitLocker;

[DefaultExecutionOrder(32000)]
public sealed class HiddenSuit : MonoBehaviour
{
    private Renderer[] renderers = Array.Empty<Renderer>();
    private Collider[] colliders = Array.Empty<Collider>();
    private InteractTrigger[] triggers = Array.Empty<InteractTrigger>();
    private readonly Dictionary<Renderer, bool> originalRenderers = new();
    private readonly Dictionary<Renderer, bool> originalForceRenderingOff = new();
    private readonly Dictionary<Collider, bool> originalColliders = new();
    private readonly Dictionary<InteractTrigger, bool> originalTriggers = new();
    /// <summary>
    /// Unscaled time when the next rescan is due; setting it to 0 forces one on the next Enforce.
    /// </summary>
    private float nextRefresh;

    internal void Enforce()
    {
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 0.5f;
            renderers = GetComponentsInChildren<Renderer>(true);
            colliders = GetComponentsInChildren<Collider>(true);
            triggers = GetComponentsInChildren<InteractTrigger>(true);
            // Only first sightings are recorded, so a later scan never stores the already-hidden
            // state as the original.
            foreach (var renderer in renderers)
                if (!originalRenderers.ContainsKey(renderer))
                {
                    originalRenderers[renderer] = renderer.enabled;
                    originalForceRenderingOff[renderer] = renderer.forceRenderingOff;
                }
            foreach (var collider in colliders)
                if (!originalColliders.ContainsKey(collider)) originalColliders[collider] = collider.enabled;
            foreach (var trigger in triggers)
                if (!originalTriggers.ContainsKey(trigger)) originalTriggers[trigger] = trigger.interactable;
        }
        // Unity's bool conversion skips components destroyed since the last scan, since the arrays
        // can hold stale entries for up to half a second.
        foreach (var renderer in renderers)
            if (renderer)
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        foreach (var collider in colliders)
            if (collider) collider.enabled = false;
        foreach (var trigger in triggers)
            if (trigger) trigger.interactable = false;
    }

    private void OnTransformChildrenChanged()
    {
        // New or removed children get picked up and hidden in the same frame instead of waiting
        // for the half-second timer.
        nextRefresh = 0;
        Enforce();
    }

    private void LateUpdate() => Enforce();

    private void OnEnable()
    {
        nextRefresh = 0;
        Enforce();
    }

    private void OnDestroy()
    {
        // Destroyed components are skipped; the rest get back exactly the values captured at first
        // sighting.
        foreach (var pair in originalRenderers)
            if (pair.Key) pair.Key.enabled = pair.Value;
        foreach (var pair in originalForceRenderingOff)
            if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        foreach (var pair in originalColliders)
            if (pair.Key) pair.Key.enabled = pair.Value;
        foreach (var pair in originalTriggers)
            if (pair.Key) pair.Key.interactable = pair.Value;
    }
}
