using System.Linq;
using UnityEngine;

namespace Drip;

/// <summary>
/// Finds what the tools aim at and whether a point on a surface can be painted: the nearest
/// enabled collider within reach, skipping Unity's Ignore Raycast layer that the held tools sit on.
/// </summary>
public static class Targets
{
    /// <summary>How far, in metres, the can and the sponge reach.</summary>
    public const float Reach = 4f;

    /// <summary>How far, in metres, a point may sit from a surface and still count as on it.</summary>
    private const float Slack = 0.05f;

    public static bool Aim(Ray ray, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        foreach (Collider collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || collider.gameObject.layer == 2) continue;
            if (!collider.Raycast(ray, out RaycastHit candidate, Reach)) continue;
            if (found && candidate.distance >= hit.distance) continue;
            hit = candidate;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// True when the surface is enabled and active and the point lies on it, so paint placed there
    /// is seen.
    /// </summary>
    public static bool Visible(Collider surface, Vector3 point) =>
        surface != null && surface.enabled && surface.gameObject.activeInHierarchy &&
        Vector3.Distance(surface.ClosestPoint(point), point) <= Slack;
}
