/*
 * Each frame after updates, copies the rotation of a chosen camera onto this object so it faces
 * the same way as that camera. The camera is picked by a score over enabled, active cameras whose
 * culling mask includes bit 31, falling back to Camera.main when none qualifies.
 */
using UnityEngine;

/// <summary>Rotates HUD icons to match the orientation of the active render camera.</summary>
public sealed class IconBillboard : MonoBehaviour
{
    private void LateUpdate()
    {
        var cam = FindRenderCamera();
        if (cam == null) return;
        transform.rotation = cam.transform.rotation;
    }

    private static Camera FindRenderCamera()
    {
        var cameras = Camera.allCameras;
        Camera bestCamera = null;
        var bestScore = float.MinValue;
        // int.MinValue sets only bit 31, so only cameras rendering layer 31 pass the mask test.
        var projectionMask = int.MinValue;
        for (var i = 0; i < cameras.Length; i++)
        {
            var cam = cameras[i];
            if (cam == null || !cam.enabled || !cam.gameObject.activeInHierarchy) continue;
            if ((cam.cullingMask & projectionMask) == 0) continue;
            var score = cam.depth * 1000000f;
            score += cam.pixelWidth * cam.pixelHeight;
            var n = cam.gameObject.name.ToLowerInvariant();
            // A name match adds 1e9 on top of depth × 1e6 plus pixel area, so a matching camera
            // wins unless depths differ by roughly 1000 or more.
            if (n.Contains("death") || n.Contains("viz") || n.Contains("free") || n.Contains("2d"))
            {
                score += 1000000000f;
            }

            if (score > bestScore)
            {
                bestCamera = cam;
                bestScore = score;
            }
        }

        return bestCamera != null ? bestCamera : Camera.main;
    }
}
