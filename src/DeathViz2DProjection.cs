/*
 * Flattens a world position onto the overlay plane, keeping x and z and replacing y with the
 * stored overlay height.
 */
using UnityEngine;

public sealed class DeathViz2DProjection
{
    private readonly float overlayY;

    public DeathViz2DProjection(float overlayY)
    {
        this.overlayY = overlayY;
    }

    public Vector3 ProjectWorldToOverlay(Vector3 worldPosition)
    {
        return new Vector3(worldPosition.x, overlayY, worldPosition.z);
    }
}
