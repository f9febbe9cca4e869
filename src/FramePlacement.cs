/*
 * Holds two Harmony patches for picture frames: one moves the building placement ghost after the
 * game has positioned it, so that a frame sits flat against the wall under the crosshair, and one
 * makes a dismantled frame drop its picture. Nearest is the shared raycast helper, and s_mask is
 * the layer mask it uses, built the first time it is needed.
 */
using HarmonyLib;
using UnityEngine;

namespace VolvaMirror
{
    internal static class FramePlacement
    {
        /// <summary>
        /// Typed accessor for Player's private m_placementGhost field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static int s_mask;

        // Frames are meant to hang on walls: turn the placement ghost to face out of the wall under the
        // crosshair, and push it out far enough that none of the points across its face sink into the wall.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class AlignToWall
        {
            private static void Postfix(Player __instance)
            {
                var go = Ghost(__instance);
                if (!go || !go.activeSelf) return;
                var frame = go.GetComponent<PictureFrame>();
                if (!frame || !GameCamera.instance) return;
                // A value of 0 means the mask has not been built yet.
                if (s_mask == 0)
                    s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

                var cam = GameCamera.instance.transform;
                // Casts from the camera for up to 50 units, skipping the ghost itself and the
                // local player.
                if (!Nearest(cam.position, cam.forward, 50f, go.transform, out var hit)) return;
                Vector3 n = hit.normal;
                if (Mathf.Abs(n.y) > 0.35f) return;       // floor / ceiling / ramp: leave the player's yaw
                n.y = 0f;
                n.Normalize();
                // The flattened normal keeps the frame upright, and its forward axis points into
                // the wall.
                var wanted = Quaternion.LookRotation(-n, Vector3.up);
                // The probe half-width is 0.46 of the frame's larger outer size, so the probes
                // stay just inside its edges.
                float half = Mathf.Max(frame.Outer.x, frame.Outer.y) * 0.5f * 0.92f;
                var right = wanted * Vector3.right;
                float push = 0f;
                // A 5 × 5 grid of probes spaced half/2 apart. Each probe starts 0.30 out along the
                // normal and casts back 0.6; a surface closer than 0.30 stands out past the hit
                // point, and the largest such amount becomes the push. For example, a stone face
                // at 0.22 gives a push of 0.08.
                for (int u = -2; u <= 2; u++)
                    for (int v = -2; v <= 2; v++)
                    {
                        Vector3 from = hit.point + right * (u / 2f * half) + Vector3.up * (v / 2f * half) + n * 0.30f;
                        if (!Nearest(from, -n, 0.6f, go.transform, out var wall)) continue;
                        push = Mathf.Max(push, 0.30f - wall.distance);
                    }
                // The extra 0.003 keeps the frame just off the surface.
                go.transform.SetPositionAndRotation(hit.point + n * (push + 0.003f), wanted);
            }
        }

        /// <summary>
        /// Returns the closest hit along the ray, ignoring triggers, anything under ignore and the
        /// local player; returns false when no hit qualifies.
        /// </summary>
        private static bool Nearest(Vector3 from, Vector3 dir, float dist, Transform ignore, out RaycastHit best)
        {
            best = default;
            float bestDist = float.MaxValue;
            foreach (var h in Physics.RaycastAll(from, dir, dist, s_mask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.transform.IsChildOf(ignore)) continue;
                if (h.distance >= bestDist) continue;
                if (Player.m_localPlayer && h.collider.transform.IsChildOf(Player.m_localPlayer.transform)) continue;
                best = h; bestDist = h.distance;
            }
            return bestDist < float.MaxValue;
        }

        // Dismantling a frame drops the picture it holds.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class DropPicture
        {
            private static void Postfix(Piece __instance)
            {
                var f = __instance ? __instance.GetComponent<PictureFrame>() : null;
                if (f) f.DropPicture();
            }
        }
    }
}
