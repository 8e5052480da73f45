/*
 * Builds a camera that looks straight down on the death position, renders directly to the screen
 * above every other screen camera, and moves in response to mouse and keyboard input. Build copies
 * settings from a source camera or Camera.main, sets the culling mask, attaches the environment
 * and scene filters, resolves a starting height by sphere casting down, then calls ResetView. The
 * shared zoom state is currentViewHalfHeight, the half extent meant to be visible on the overlay
 * plane; ApplyPerspectiveView turns it into a camera height and field of view. Every input move
 * goes through MoveCameraWithCollision and is then pulled back by ClampCameraToReplayBounds.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

public sealed class DeathViz2DRenderSurface
{
    /// <summary>
    /// Gap left between the camera's collision sphere and whatever a sphere cast hits, so a stopped
    /// camera rests just short of the surface instead of touching it.
    /// </summary>
    private const float CameraCollisionSkin = 0.05f;
    /// <summary>
    /// Smallest displacement worth sweeping; it is also reused as the threshold below which
    /// keyboard pan and zoom input is ignored.
    /// </summary>
    private const float MinimumCollisionMoveDistance = 0.001f;
    private GameObject root;
    private GameObject cameraObject;
    private Camera camera;
    private RenderTexture renderTexture;
    private DeathViz2DSceneFilter sceneFilter;
    private DeathVizEnvironmentFilter environmentFilter;
    private Vector3 deathWorldPosition;
    private bool isPanning;
    private Vector3 lastMousePosition;
    /// <summary>
    /// Half of the vertical world extent meant to be visible on the overlay plane; zooming changes
    /// only this value, and it is kept between MinOrthographicSize and
    /// GetMaximumSafeOrthographicSize.
    /// </summary>
    private float currentViewHalfHeight = DeathViz2DStyle.DefaultOrthographicSize;
    /// <summary>
    /// Starting camera height found once per Build by ResolveSafeCameraHeight; while
    /// hasResolvedCameraY is false, ResetView and ApplyPerspectiveView use heights derived from the
    /// death position or overlay plane instead.
    /// </summary>
    private float resolvedCameraY;
    private bool hasResolvedCameraY;
    /// <summary>
    /// Minus one is not a defined rendering path and marks that no path has been chosen since the
    /// last Clear.
    /// </summary>
    private RenderingPath expectedRenderingPath = (RenderingPath)(-1);

    public GameObject Root => root;
    public Camera Camera => camera;
    public RenderTexture Texture => renderTexture;
    public float OverlayY { get; private set; }
    public bool IsReady => root != null && camera != null;
    public float CurrentKeyboardPanSpeed => GetCurrentKeyboardPanSpeed();
    public string CurrentKeyboardPanSpeedMode => GetCurrentKeyboardPanSpeedMode();

    /// <summary>
    /// Maps the view half height onto the zoom percentage range in reverse, so the smallest half
    /// height reads as MaxZoomPercentage. For example, with sizes running from 10 to 110 and a
    /// current half height of 60, t is 0.5 and the result lies halfway between the two percentages.
    /// </summary>
    public float CurrentZoomPercentage
    {
        get
        {
            const float minimumSize = DeathViz2DStyle.MinOrthographicSize;
            // Without a camera, the style maximum and the default size are used.
            float maximumSize = camera != null ? GetMaximumSafeOrthographicSize() : DeathViz2DStyle.MaxOrthographicSize;
            maximumSize = Mathf.Max(minimumSize, maximumSize);

            float currentSize = camera != null ? currentViewHalfHeight : DeathViz2DStyle.DefaultOrthographicSize;
            currentSize = Mathf.Clamp(currentSize, minimumSize, maximumSize);

            float t = Mathf.InverseLerp(minimumSize, maximumSize, currentSize);
            float percentage = Mathf.Lerp(DeathViz2DStyle.MaxZoomPercentage, DeathViz2DStyle.MinZoomPercentage, t);
            return Mathf.Clamp(percentage, DeathViz2DStyle.MinZoomPercentage, DeathViz2DStyle.MaxZoomPercentage);
        }
    }

    public bool EnvironmentGrayscaleEnabled => environmentFilter != null && environmentFilter.GrayscaleEnabled;

    public void Build(Vector3 deathWorldPosition, Camera cameraSettingsSource, ManualLogSource logger)
    {
        // Clearing first makes a second Build destroy the previous root and filters before new
        // ones are made.
        Clear();
        this.deathWorldPosition = deathWorldPosition;

        root = new GameObject("DeathViz2D_Root");
        root.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        // The root survives scene loads, so only Clear removes it; destroying it also destroys the
        // camera object parented under it.
        Object.DontDestroyOnLoad(root);

        Camera sourceCamera = cameraSettingsSource != null ? cameraSettingsSource : Camera.main;

        cameraObject = new GameObject("DeathViz2D_TopDownCamera");
        cameraObject.layer = DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        cameraObject.transform.SetParent(root.transform, false);
        camera = cameraObject.AddComponent<Camera>();

        if (sourceCamera != null)
        {
            // The copy brings over the source's settings; everything that matters for the top-down
            // view is overwritten below, the rendering path is taken from what the source actually
            // renders with, and position and rotation are set later by ResetView.
            camera.CopyFrom(sourceCamera);
            expectedRenderingPath = sourceCamera.actualRenderingPath;
        }
        else
        {
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = DeathViz2DStyle.FallbackBackgroundColor;
            camera.allowMSAA = false;
            camera.allowHDR = true;
            expectedRenderingPath = RenderingPath.DeferredShading;
        }

        // The view stays perspective with a narrow field of view; ApplyPerspectiveView later
        // recomputes that angle from the camera's real height.
        camera.orthographic = false;
        camera.fieldOfView = DeathViz2DStyle.NearOrthographicFieldOfView;
        camera.renderingPath = expectedRenderingPath;
        camera.nearClipPlane = Mathf.Max(camera.nearClipPlane, DeathViz2DStyle.CameraNearClip);
        camera.farClipPlane = Mathf.Max(camera.farClipPlane, DeathViz2DStyle.CameraFarClip);
        camera.transparencySortMode = TransparencySortMode.Default;
        // No target texture and a full-screen rect make the camera draw straight to the display
        // rather than into a texture.
        camera.targetTexture = null;
        camera.rect = new Rect(0f, 0f, 1f, 1f);
        camera.ResetAspect();
        // Placed above the other screen cameras so its image is drawn over theirs.
        camera.depth = GetDirectScreenCameraDepth(camera);
        camera.enabled = true;

        // Must run after CopyFrom, because it replaces the culling mask the copy brought over.
        ConfigureEnvironmentRendering(sourceCamera);

        environmentFilter = cameraObject.AddComponent<DeathVizEnvironmentFilter>();
        environmentFilter.Initialize(camera, logger);
        // Grayscale starts off on every Build.
        environmentFilter.SetGrayscaleEnabled(false, null);

        sceneFilter = cameraObject.AddComponent<DeathViz2DSceneFilter>();
        sceneFilter.Initialize();

        // The safe height must be resolved before ResetView, which places the camera at
        // resolvedCameraY.
        ResolveSafeCameraHeight();
        ResetView();

    }

    /// <summary>
    /// Looks only at enabled, active cameras that render to the same display and not into a
    /// texture, and returns ten more than the highest depth among them, or 10 when there are none.
    /// For example, screen cameras at depths -1 and 3 give 13.
    /// </summary>
    private static float GetDirectScreenCameraDepth(Camera topDownCamera)
    {
        float maxDepth = 0f;
        bool found = false;

        Camera[] cameras = Camera.allCameras;
        for (int i = 0; i < cameras.Length; i++)
        {
            Camera candidate = cameras[i];
            if (candidate == null || candidate == topDownCamera || candidate.gameObject == null) continue;
            if (!candidate.enabled || !candidate.gameObject.activeInHierarchy || candidate.targetTexture != null) continue;
            if (candidate.targetDisplay != topDownCamera.targetDisplay) continue;

            if (!found || candidate.depth > maxDepth)
            {
                maxDepth = candidate.depth;
                found = true;
            }
        }

        return found ? maxDepth + 10f : 10f;
    }

    private static RenderTexture CreateRenderTexture(bool useHdr, bool allowMsaa)
    {
        RenderTextureFormat textureFormat = useHdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.ARGB32;
        RenderTexture texture = new RenderTexture(
            DeathViz2DStyle.GetRenderTextureWidth(),
            DeathViz2DStyle.GetRenderTextureHeight(),
            24,
            textureFormat,
            RenderTextureReadWrite.Default);
        texture.name = "DeathViz2D_RenderTexture";
        texture.antiAliasing = allowMsaa ? Mathf.Max(1, QualitySettings.antiAliasing) : 1;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.useMipMap = false;
        texture.autoGenerateMips = false;
        texture.Create();
        return texture;
    }

    /// <summary>
    /// Returns the surface to its state before Build: the filter is disposed, the root and with it
    /// the camera object are destroyed, and cached heights, zoom and rendering path go back to
    /// defaults. Camera becomes null, so IsReady is false and HandleInput returns early.
    /// </summary>
    public void Clear()
    {
        isPanning = false;

        if (environmentFilter != null)
        {
            environmentFilter.Dispose();
            environmentFilter = null;
        }

        if (camera != null)
        {
            camera.targetTexture = null;
            camera = null;
        }

        if (renderTexture != null)
        {
            renderTexture.Release();
            Object.Destroy(renderTexture);
            renderTexture = null;
        }

        if (root != null)
        {
            Object.Destroy(root);
            root = null;
        }

        sceneFilter = null;
        cameraObject = null;
        OverlayY = 0f;
        deathWorldPosition = Vector3.zero;
        resolvedCameraY = 0f;
        hasResolvedCameraY = false;
        currentViewHalfHeight = DeathViz2DStyle.DefaultOrthographicSize;
        expectedRenderingPath = (RenderingPath)(-1);
    }

    /// <summary>
    /// Finds the starting camera height. defaultDesiredY shows the default zoom; desiredY is the
    /// higher of the height for MaxOrthographicSize and aerialCapDistance. A sphere is cast down
    /// from desiredY; on a hit the camera goes just below the obstacle but never under
    /// defaultDesiredY, and with no hit the result stays at defaultDesiredY. For example, with
    /// defaultDesiredY 50, desiredY 200 and a hit at 30.05, movedDistance is 30 and the result is
    /// 170.
    /// </summary>
    private void ResolveSafeCameraHeight()
    {
        float defaultViewHalfHeight = GetViewHalfHeightForZoomPercentage(DeathViz2DStyle.DefaultZoomPercentage);
        float defaultDesiredY = deathWorldPosition.y + GetPerspectiveDistanceForHalfHeight(defaultViewHalfHeight);
        // Distance at which MinOrthographicSize fills the view at MinimumPerspectiveFieldOfView,
        // the narrowest angle ApplyPerspectiveView allows.
        float aerialCapDistance = DeathViz2DStyle.MinOrthographicSize / Mathf.Tan(DeathViz2DStyle.MinimumPerspectiveFieldOfView * Mathf.Deg2Rad * 0.5f);
        float desiredY = deathWorldPosition.y + Mathf.Max(GetPerspectiveDistanceForHalfHeight(DeathViz2DStyle.MaxOrthographicSize), aerialCapDistance);
        float resolvedY = defaultDesiredY;

        // The cast only covers the span between the two heights; when they nearly coincide no cast
        // is made.
        float maxMoveDistance = Mathf.Max(0f, desiredY - defaultDesiredY);
        int collisionMask = GetPanCollisionMask();

        if (camera != null && maxMoveDistance > MinimumCollisionMoveDistance)
        {
            float collisionRadius = GetCameraCollisionRadius();
            Vector3 liftedOrigin = new Vector3(deathWorldPosition.x, desiredY, deathWorldPosition.z);

            if (Physics.SphereCast(
                    liftedOrigin,
                    collisionRadius,
                    Vector3.down,
                    out RaycastHit hit,
                    maxMoveDistance + CameraCollisionSkin,
                    collisionMask,
                    QueryTriggerInteraction.Ignore))
            {
                float movedDistance = Mathf.Clamp(hit.distance - CameraCollisionSkin, 0f, maxMoveDistance);
                resolvedY = Mathf.Max(defaultDesiredY, desiredY - movedDistance);
            }
        }

        resolvedCameraY = Mathf.Clamp(resolvedY, defaultDesiredY, desiredY);
        hasResolvedCameraY = true;
    }

    /// <summary>
    /// Distance from the overlay plane at which the near-orthographic field of view shows the given
    /// half height, floored at 0.01. For example, at a 10 degree field of view a half height of 20
    /// needs about 228.6 units.
    /// </summary>
    private static float GetPerspectiveDistanceForHalfHeight(float viewHalfHeight)
    {
        float halfFovRadians = DeathViz2DStyle.NearOrthographicFieldOfView * Mathf.Deg2Rad * 0.5f;
        return Mathf.Max(0.01f, viewHalfHeight / Mathf.Tan(halfFovRadians));
    }

    /// <summary>
    /// Turns the half height into a camera pose: the camera is moved vertically to at least the
    /// start height, possibly stopped short by collision, and the field of view is then computed
    /// from the height actually reached, so the overlay plane shows the requested half height
    /// wherever the camera ended up.
    /// </summary>
    private void ApplyPerspectiveView()
    {
        if (camera == null || cameraObject == null) return;
        currentViewHalfHeight = Mathf.Clamp(currentViewHalfHeight, DeathViz2DStyle.MinOrthographicSize, GetMaximumSafeOrthographicSize());

        float distance = GetPerspectiveDistanceForHalfHeight(currentViewHalfHeight);

        float startY = hasResolvedCameraY
            ? resolvedCameraY
            : OverlayY + distance;
        // Because targetY is never below startY, zooming in once a height is resolved leaves the
        // camera in place and narrows the view through the field of view alone.
        float targetY = Mathf.Max(startY, OverlayY + distance);

        camera.orthographic = false;
        Vector3 uncollidedTargetPosition = cameraObject.transform.position;
        uncollidedTargetPosition.y = targetY;
        // Only the height changes here; x and z keep their current values.
        MoveCameraWithCollision(uncollidedTargetPosition - cameraObject.transform.position);

        float observedDistance = Mathf.Max(0.01f, cameraObject.transform.position.y - OverlayY);
        // Vertical angle that fits the half height at the observed distance: a half height of 20
        // seen from 100 units gives 2 * atan(0.2), about 22.6 degrees, before clamping. When the
        // clamp applies, the visible area differs from currentViewHalfHeight.
        float observedVertical = 2f * Mathf.Atan(currentViewHalfHeight / observedDistance) * Mathf.Rad2Deg;
        camera.fieldOfView = Mathf.Clamp(
            observedVertical,
            DeathViz2DStyle.MinimumPerspectiveFieldOfView,
            DeathViz2DStyle.NearOrthographicFieldOfView);
        // Drops any custom matrices so projection and culling follow the new field of view.
        camera.ResetProjectionMatrix();
        camera.ResetCullingMatrix();
    }

    /// <summary>
    /// Centres the camera over the death position at the resolved height, points it straight down,
    /// restores the default zoom and puts the overlay plane at the death height. Runs at the end of
    /// Build and when R is pressed.
    /// </summary>
    public void ResetView()
    {
        if (camera == null || cameraObject == null) return;

        OverlayY = deathWorldPosition.y;
        float startY = hasResolvedCameraY ? resolvedCameraY : deathWorldPosition.y;

        cameraObject.transform.position = new Vector3(
            deathWorldPosition.x,
            startY,
            deathWorldPosition.z);

        // Pitching 90 degrees makes the camera look along -Y with its up vector along world +Z and
        // its right along +X, which keyboard and mouse panning rely on.
        cameraObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        currentViewHalfHeight = GetViewHalfHeightForZoomPercentage(DeathViz2DStyle.DefaultZoomPercentage);
        ApplyPerspectiveView();
        ClampCameraToReplayBounds();

    }

    public void ToggleEnvironmentGrayscale(ManualLogSource logger)
    {
        if (environmentFilter == null) return;
        environmentFilter.ToggleGrayscale(logger);
    }

    public void SetEnvironmentGrayscale(bool enabled, ManualLogSource logger)
    {
        if (environmentFilter == null) return;
        environmentFilter.SetGrayscaleEnabled(enabled, logger);
    }

    public void SetSceneSuppressionTokens(IEnumerable<string> tokens)
    {
        if (sceneFilter != null)
            sceneFilter.SetDataDrivenSuppressionTokens(tokens);
    }

    public List<string> GetLearnedSceneSuppressionTokens()
    {
        if (sceneFilter == null) return new List<string>();
        return sceneFilter.GetLearnedSuppressionTokens();
    }

    /// <summary>
    /// Objects added under the root after Build keep their own layer until this runs, so it is
    /// called again once geometry is built; the camera's culling mask always includes this layer.
    /// </summary>
    public void ApplyOverlayLayerRecursive()
    {
        if (root == null) return;
        SetLayerRecursive(root, DeathVizEnvironmentFilter.DeathVizOverlayLayer);
    }

    /// <summary>
    /// Input.mousePosition counts up from the bottom of the screen, so y is flipped to match the
    /// GUI-space texture rect. Wheel zoom needs the pointer over that rect; drag pan, keyboard pan
    /// and zoom and the R reset work anywhere.
    /// </summary>
    public void HandleInput(Rect textureRect)
    {
        if (camera == null || textureRect.width <= 1f || textureRect.height <= 1f) return;

        Vector2 guiMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        bool pointerOverViewport = textureRect.Contains(guiMouse);

        if (pointerOverViewport) HandleZoom(textureRect);
        HandlePan(textureRect);
        HandleKeyboardPan();
        HandleKeyboardZoom();

        if (Input.GetKeyDown(KeyCode.R)) ResetView();
    }

    /// <summary>
    /// Culls with the source camera's mask, or everything without one, minus the UI layer; the
    /// overlay bit is set again last so it survives even if the overlay layer and UI share a
    /// number.
    /// </summary>
    private void ConfigureEnvironmentRendering(Camera sourceCamera)
    {
        if (sourceCamera != null)
        {
            camera.cullingMask = sourceCamera.cullingMask | (1 << DeathVizEnvironmentFilter.DeathVizOverlayLayer);
        }
        else
        {
            camera.cullingMask = ~0;
        }

        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer >= 0) camera.cullingMask &= ~(1 << uiLayer);
        camera.cullingMask |= 1 << DeathVizEnvironmentFilter.DeathVizOverlayLayer;
    }

    /// <summary>
    /// Zooms around the cursor: the overlay point under the cursor is sampled, the half height is
    /// scaled, the point is sampled again, and the camera is shifted horizontally by the difference
    /// so the same world point stays under the cursor. Scrolling up scales by ZoomStep, down by the
    /// fixed factor; deltas under 0.01 are ignored.
    /// </summary>
    private void HandleZoom(Rect textureRect)
    {
        float scrollDelta = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scrollDelta) < 0.01f) return;

        Vector3 previousWorld = GuiMouseToOverlayWorld(textureRect);
        float zoomFactor = scrollDelta > 0f ? DeathViz2DStyle.ZoomStep : 1.1363636f;
        currentViewHalfHeight = Mathf.Clamp(
            currentViewHalfHeight * zoomFactor,
            DeathViz2DStyle.MinOrthographicSize,
            GetMaximumSafeOrthographicSize());
        ApplyPerspectiveView();

        Vector3 updatedWorld = GuiMouseToOverlayWorld(textureRect);
        Vector3 correction = previousWorld - updatedWorld;
        correction.y = 0f;
        MoveCameraWithCollision(correction);
        ClampCameraToReplayBounds();
    }

    /// <summary>
    /// With the camera looking down, its right and up vectors lie along world X and Z, so WASD
    /// moves across the ground. y is zeroed and the sum normalised so diagonals are not faster;
    /// unscaled delta time keeps panning working when the time scale is zero.
    /// </summary>
    private void HandleKeyboardPan()
    {
        if (camera == null) return;

        Vector3 input = Vector3.zero;
        if (Input.GetKey(KeyCode.A)) input -= camera.transform.right;
        if (Input.GetKey(KeyCode.D)) input += camera.transform.right;
        if (Input.GetKey(KeyCode.W)) input += camera.transform.up;
        if (Input.GetKey(KeyCode.S)) input -= camera.transform.up;

        input.y = 0f;
        if (input.sqrMagnitude < MinimumCollisionMoveDistance) return;

        input.Normalize();
        float speed = GetCurrentKeyboardPanSpeed();
        MoveCameraWithCollision(input * speed * Time.unscaledDeltaTime);
        ClampCameraToReplayBounds();
    }

    /// <summary>
    /// Q shrinks and E grows the half height; holding both cancels. The exponential factor does not
    /// depend on frame rate: holding E for one second multiplies the half height by
    /// exp(KeyboardZoomSpeed) however that second is split into frames.
    /// </summary>
    private void HandleKeyboardZoom()
    {
        if (camera == null) return;

        float zoomInput = 0f;
        if (Input.GetKey(KeyCode.Q)) zoomInput -= 1f;
        if (Input.GetKey(KeyCode.E)) zoomInput += 1f;

        if (Mathf.Abs(zoomInput) < MinimumCollisionMoveDistance) return;

        float zoomFactor = Mathf.Exp(zoomInput * DeathViz2DStyle.KeyboardZoomSpeed * Time.unscaledDeltaTime);
        currentViewHalfHeight = Mathf.Clamp(
            currentViewHalfHeight * zoomFactor,
            DeathViz2DStyle.MinOrthographicSize,
            GetMaximumSafeOrthographicSize());
        ApplyPerspectiveView();
        ClampCameraToReplayBounds();
    }

    /// <summary>
    /// World units per second, proportional to the current half height so the speed relative to the
    /// screen is the same at every zoom; zero without a camera.
    /// </summary>
    private float GetCurrentKeyboardPanSpeed()
    {
        if (camera == null) return 0f;
        return currentViewHalfHeight *
               DeathViz2DStyle.KeyboardPanSpeedFactor *
               GetKeyboardPanSpeedMultiplier();
    }

    private float GetKeyboardPanSpeedMultiplier()
    {
        return 1f;
    }

    private string GetCurrentKeyboardPanSpeedMode()
    {
        return "normal";
    }

    /// <summary>
    /// Right-button drag. The press only records the mouse and starts panning, so the first frame
    /// never jumps. Pixel deltas become world units through the texture rect height: a half height
    /// of 20 shown 400 pixels tall gives 0.1 units per pixel, so a 30 pixel drag moves 3 units. The
    /// signs move the camera opposite to the drag so the ground follows the cursor.
    /// </summary>
    private void HandlePan(Rect textureRect)
    {
        bool mouseDown = Input.GetMouseButtonDown(1);
        bool mouseHeld = Input.GetMouseButton(1);
        bool mouseUp = Input.GetMouseButtonUp(1);

        if (mouseDown)
        {
            lastMousePosition = Input.mousePosition;
            isPanning = true;
            return;
        }

        if (mouseUp)
        {
            isPanning = false;
            return;
        }

        if (!isPanning || !mouseHeld) return;

        Vector3 currentMouse = Input.mousePosition;
        Vector3 mouseDelta = currentMouse - lastMousePosition;
        lastMousePosition = currentMouse;
        if (mouseDelta.sqrMagnitude < 0.01f) return;

        float worldUnitsPerPixel = currentViewHalfHeight * 2f / Mathf.Max(1f, textureRect.height);
        Vector3 pan = (-camera.transform.right * mouseDelta.x - camera.transform.up * mouseDelta.y) * worldUnitsPerPixel;
        MoveCameraWithCollision(pan);
        ClampCameraToReplayBounds();
    }

    /// <summary>
    /// Sweeps a sphere around the camera along the displacement; on a hit the camera stops
    /// CameraCollisionSkin short of it, so a 5 unit move with a hit at 3.05 advances 3. With no
    /// hit, the target is also tested with CheckSphere and the move is dropped entirely if the
    /// sphere would overlap anything there.
    /// </summary>
    private void MoveCameraWithCollision(Vector3 displacement)
    {
        if (camera == null || cameraObject == null) return;

        float distance = displacement.magnitude;
        if (distance < MinimumCollisionMoveDistance) return;

        Vector3 origin = cameraObject.transform.position;
        Vector3 direction = displacement / distance;
        float collisionRadius = GetCameraCollisionRadius();
        int collisionMask = GetPanCollisionMask();

        if (Physics.SphereCast(
                origin,
                collisionRadius,
                direction,
                out RaycastHit hit,
                distance + CameraCollisionSkin,
                collisionMask,
                QueryTriggerInteraction.Ignore))
        {
            float allowedDistance = Mathf.Clamp(hit.distance - CameraCollisionSkin, 0f, distance);
            cameraObject.transform.position = origin + direction * allowedDistance;
            return;
        }

        Vector3 targetPosition = origin + displacement;
        if (Physics.CheckSphere(targetPosition, collisionRadius, collisionMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }

        cameraObject.transform.position = targetPosition;
    }

    /// <summary>
    /// Radius reaching from the camera to a corner of its near-clip rectangle, so the sphere
    /// encloses the near plane; it uses the near-orthographic field of view rather than the current
    /// one, and CameraNearClip and 16:9 without a camera.
    /// </summary>
    private float GetCameraCollisionRadius()
    {
        float nearClip = camera != null ? Mathf.Max(0.01f, camera.nearClipPlane) : DeathViz2DStyle.CameraNearClip;
        float aspect = camera != null ? Mathf.Max(0.1f, camera.aspect) : 16f / 9f;
        float halfFovRadians = DeathViz2DStyle.NearOrthographicFieldOfView * 0.5f * Mathf.Deg2Rad;
        float nearHeight = nearClip * Mathf.Tan(halfFovRadians);
        float nearWidth = nearHeight * aspect;
        return Mathf.Sqrt(nearClip * nearClip + nearHeight * nearHeight + nearWidth * nearWidth);
    }

    /// <summary>
    /// Collides with what the camera renders, minus its own overlay layer, UI and Ignore Raycast,
    /// so the camera is not blocked by the overlay geometry under its root.
    /// </summary>
    private int GetPanCollisionMask()
    {
        int mask = camera != null ? camera.cullingMask : ~0;
        mask &= ~(1 << DeathVizEnvironmentFilter.DeathVizOverlayLayer);

        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer >= 0) mask &= ~(1 << uiLayer);

        int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (ignoreRaycastLayer >= 0) mask &= ~(1 << ignoreRaycastLayer);

        return mask;
    }

    /// <summary>
    /// Maps the mouse into the texture rect as 0..1 coordinates, clamping points outside it to its
    /// edge, flips v into viewport space where y grows upward, and intersects the resulting camera
    /// ray with the horizontal plane at OverlayY.
    /// </summary>
    private Vector3 GuiMouseToOverlayWorld(Rect textureRect)
    {
        Vector2 mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        float u = Mathf.Clamp01((mousePosition.x - textureRect.x) / Mathf.Max(1f, textureRect.width));
        float v = Mathf.Clamp01((mousePosition.y - textureRect.y) / Mathf.Max(1f, textureRect.height));
        float viewportY = 1f - v;

        Ray ray = camera.ViewportPointToRay(new Vector3(u, viewportY, 0f));
        Plane overlayPlane = new Plane(Vector3.up, new Vector3(0f, OverlayY, 0f));

        if (overlayPlane.Raycast(ray, out float enter))
            return ray.GetPoint(enter);

        // If the ray misses the plane, the point straight below the camera is used.
        return new Vector3(camera.transform.position.x, OverlayY, camera.transform.position.z);
    }

    /// <summary>
    /// Largest half height allowed: the smallest of MaxOrthographicSize, the width-based limit and
    /// a fixed vertical limit, then clamped so it is never under DefaultOrthographicSize. Without a
    /// camera it returns the default size.
    /// </summary>
    private float GetMaximumSafeOrthographicSize()
    {
        if (camera == null) return DeathViz2DStyle.DefaultOrthographicSize;

        float aspect = Mathf.Max(0.1f, camera.aspect);

        float horizontalMax = DeathViz2DStyle.MaxPanDistanceFromDeath + DeathViz2DStyle.DefaultOrthographicSize * aspect;
        float verticalMax = 205f;

        // Height must satisfy both horizontal expansion and vertical expansion.
        float maxByWidth = horizontalMax / aspect;

        float safeMax = Mathf.Min(DeathViz2DStyle.MaxOrthographicSize, Mathf.Min(maxByWidth, verticalMax));
        return Mathf.Clamp(
            safeMax,
            DeathViz2DStyle.DefaultOrthographicSize,
            DeathViz2DStyle.MaxOrthographicSize);
    }

    /// <summary>
    /// Inverse of CurrentZoomPercentage: the percentage is clamped, turned into t running from 0 at
    /// MaxZoomPercentage to 1 at MinZoomPercentage, and used to lerp from the smallest to the
    /// largest half height. The 0.01 floor on the range avoids dividing by zero if both percentages
    /// are equal.
    /// </summary>
    private float GetViewHalfHeightForZoomPercentage(float zoomPercentage)
    {
        const float minimumSize = DeathViz2DStyle.MinOrthographicSize;
        float maximumSize = camera != null ? GetMaximumSafeOrthographicSize() : DeathViz2DStyle.MaxOrthographicSize;
        maximumSize = Mathf.Max(minimumSize, maximumSize);

        float clampedZoom = Mathf.Clamp(zoomPercentage, DeathViz2DStyle.MinZoomPercentage, DeathViz2DStyle.MaxZoomPercentage);
        float range = Mathf.Max(0.01f, DeathViz2DStyle.MaxZoomPercentage - DeathViz2DStyle.MinZoomPercentage);
        float t = (DeathViz2DStyle.MaxZoomPercentage - clampedZoom) / range;

        return Mathf.Lerp(minimumSize, maximumSize, Mathf.Clamp01(t));
    }

    /// <summary>
    /// How far the camera may sit from the death position on each axis: the replay extent minus the
    /// visible extent, clamped between 0 and MaxPanDistanceFromDeath. The more is visible, the less
    /// room there is to pan; with no camera both limits are 0.
    /// </summary>
    private void GetCurrentViewportPanLimits(out float maximumXOffset, out float maximumZOffset)
    {
        maximumXOffset = 0f;
        maximumZOffset = 0f;

        if (camera == null) return;

        float aspect = Mathf.Max(0.1f, camera.aspect);
        float visibleWorldWidth = currentViewHalfHeight * aspect;
        float visibleWorldDepth = currentViewHalfHeight;

        float replayHalfWidthWithMargin = DeathViz2DStyle.MaxPanDistanceFromDeath + DeathViz2DStyle.DefaultOrthographicSize * aspect;
        float replayHalfDepthWithMargin = 205f;

        maximumXOffset = Mathf.Clamp(replayHalfWidthWithMargin - visibleWorldWidth, 0f, DeathViz2DStyle.MaxPanDistanceFromDeath);
        maximumZOffset = Mathf.Clamp(replayHalfDepthWithMargin - visibleWorldDepth, 0f, DeathViz2DStyle.MaxPanDistanceFromDeath);
    }

    /// <summary>
    /// Clamps the half height, then pulls the camera back into the box around the death position.
    /// The correction goes through MoveCameraWithCollision, so geometry can still leave the camera
    /// outside the box; corrections under 0.001 are skipped.
    /// </summary>
    private void ClampCameraToReplayBounds()
    {
        if (camera == null) return;

        currentViewHalfHeight = Mathf.Clamp(
            currentViewHalfHeight,
            DeathViz2DStyle.MinOrthographicSize,
            GetMaximumSafeOrthographicSize());

        GetCurrentViewportPanLimits(out float maxXOffset, out float maxZOffset);

        Vector3 clamped = camera.transform.position;
        clamped.x = Mathf.Clamp(clamped.x, deathWorldPosition.x - maxXOffset, deathWorldPosition.x + maxXOffset);
        clamped.z = Mathf.Clamp(clamped.z, deathWorldPosition.z - maxZOffset, deathWorldPosition.z + maxZOffset);

        Vector3 correction = clamped - camera.transform.position;
        if (correction.sqrMagnitude >= MinimumCollisionMoveDistance * MinimumCollisionMoveDistance)
        {
            MoveCameraWithCollision(correction);
        }
    }

    /// <summary>
    /// Sets the layer on the object and, depth first, on every one of its descendants.
    /// </summary>
    private static void SetLayerRecursive(GameObject go, int layer)
    {
        if (go == null) return;
        go.layer = layer;

        for (int i = 0; i < go.transform.childCount; i++)
        {
            Transform child = go.transform.GetChild(i);
            if (child != null) SetLayerRecursive(child.gameObject, layer);
        }
    }
}
