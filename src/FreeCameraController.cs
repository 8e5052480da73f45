/*
 * Runs a detachable fly-through camera in Unity. Enter creates a camera object that survives scene
 * loads and copies the main camera when there is one. It also locks the cursor, attaches an
 * environment filter and hides active canvases, and Exit undoes each of these. Each frame, Update
 * reads the scroll wheel, right-mouse look and WASD/QE keys, eases rotation and velocity with
 * frame-rate-independent exponential lerps, then moves the camera by sphere cast so it stops short
 * of colliders. Yaw and pitch drive the rotation every frame, so any code that sets the rotation
 * directly must re-derive them from the transform. Most public members do nothing until Enter has
 * run.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

public class FreeCameraController
{
    /// <summary>
    /// Holds only the canvases HideGameUi switched off, so RestoreGameUi never turns on a canvas
    /// that was already inactive.
    /// </summary>
    private readonly List<Canvas> hiddenCanvases = new List<Canvas>();

    private GameObject cameraObject;
    private Camera freeCamera;
    /// <summary>
    /// Cursor state captured by Enter and put back by Exit.
    /// </summary>
    private CursorLockMode previousCursorLockState;
    private bool previousCursorVisible;

    /// <summary>
    /// Yaw and pitch in degrees are what UpdateRotation rebuilds the rotation from each frame; a
    /// direct rotation write is overwritten next frame unless these are re-derived.
    /// </summary>
    private float yaw;
    private float pitch;
    private Vector2 smoothedMouseDelta = Vector2.zero;
    /// <summary>
    /// View snapshot that ResetView returns to; set by Enter, replaced by FocusOnPlayerDeath,
    /// cleared by Exit.
    /// </summary>
    private Vector3 initialViewPosition;
    private Quaternion initialViewRotation;
    private float initialMoveSpeed;
    private bool hasInitialView;
    private Vector3 moveVelocity = Vector3.zero;
    /// <summary>
    /// Base speed in world units per second before the Shift or Control multiplier; the scroll
    /// wheel keeps it between MinMoveSpeed and MaxMoveSpeed.
    /// </summary>
    private float moveSpeed = 25f;

    private const float MinMoveSpeed = 2f;
    private const float MaxMoveSpeed = 200f;

    private const float MouseSensitivity = 4.2f;

    // Smooths mouse movement after reading it.
    private const float MouseLookResponse = 42f;

    // Smooths WASD movement.
    private const float MovementResponse = 18f;
    /// <summary>
    /// Used when the target velocity is near zero, so stopping settles faster than starting: at 60
    /// fps each frame closes about 35% of the gap, against about 26% with MovementResponse.
    /// </summary>
    private const float MovementStopResponse = 26f;

    /// <summary>
    /// Radius of the cast sphere that gives the camera a body; CollisionSkin is the gap kept
    /// between that sphere and what it hits.
    /// </summary>
    private const float CollisionRadius = 0.45f;
    private const float CollisionSkin = 0.05f;
    /// <summary>
    /// Also reused as the scroll-wheel dead zone and as the squared-speed cutoff for choosing the
    /// stop response.
    /// </summary>
    private const float MinCollisionMoveDistance = 0.001f;

    /// <summary>
    /// The death view aims 1 unit above the death point and places the camera 20 units above that
    /// aim point and 14 units out horizontally.
    /// </summary>
    private const float DeathViewFocusHeight = 1f;
    private const float DeathViewHeight = 20f;
    private const float DeathViewHorizontalDistance = 14f;

    private DeathVizEnvironmentFilter environmentFilter;

    /// <summary>
    /// The comparisons use Unity's overloaded null check, so a destroyed camera object also reads
    /// as inactive.
    /// </summary>
    public bool IsActive
    {
        get
        {
            return cameraObject != null &&
                   freeCamera != null;
        }
    }

    /// <summary>
    /// Can be false while IsActive is true, after SetRenderingEnabled(false) deactivates the
    /// object.
    /// </summary>
    public bool IsRenderingEnabled
    {
        get
        {
            return IsActive &&
                   cameraObject.activeSelf &&
                   freeCamera.enabled;
        }
    }

    public Camera ActiveCamera
    {
        get
        {
            return freeCamera;
        }
    }

    public float CurrentMoveSpeed
    {
        get
        {
            return moveSpeed;
        }
    }

    public void Enter(ManualLogSource logger)
    {
        // Returning here keeps a second Enter from overwriting the saved cursor state with the
        // locked state this method sets.
        if (IsActive) return;

        previousCursorLockState = Cursor.lockState;
        previousCursorVisible = Cursor.visible;

        // Camera.main can be null, in which case a fixed fallback pose and lens settings are used.
        Camera source = Camera.main;

        cameraObject = new GameObject("DeathViz_FreeCamera");
        Object.DontDestroyOnLoad(cameraObject);

        freeCamera = cameraObject.AddComponent<Camera>();

        if (source != null)
        {
            cameraObject.transform.position = source.transform.position;
            cameraObject.transform.rotation = source.transform.rotation;

            freeCamera.CopyFrom(source);
            // Depth is set after CopyFrom so the new camera draws after the source instead of
            // tying with it.
            freeCamera.depth = source.depth + 100f;
            freeCamera.enabled = true;
        }
        else
        {
            cameraObject.transform.position = new Vector3(0f, DeathViewHeight, -20f);
            cameraObject.transform.rotation = Quaternion.Euler(30f, 0f, 0f);

            freeCamera.depth = 100f;
            freeCamera.nearClipPlane = 0.05f;
            freeCamera.farClipPlane = 10000f;
            freeCamera.fieldOfView = 60f;
            freeCamera.clearFlags = CameraClearFlags.Skybox;
            freeCamera.enabled = true;
        }

        // eulerAngles.x comes back in 0 to 360, so looking up 30 degrees reads 330; NormalizePitch
        // turns that into -30 so the ±89 clamp does not snap it to 89.
        Vector3 euler = cameraObject.transform.eulerAngles;
        yaw = euler.y;
        pitch = NormalizePitch(euler.x);
        smoothedMouseDelta = Vector2.zero;
        moveVelocity = Vector3.zero;
        initialViewPosition = cameraObject.transform.position;
        initialViewRotation = cameraObject.transform.rotation;
        initialMoveSpeed = moveSpeed;
        hasInitialView = true;

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // The filter lives on the camera object, so it is destroyed with it; Exit also disposes it
        // explicitly first.
        environmentFilter = cameraObject.AddComponent<DeathVizEnvironmentFilter>();
        environmentFilter.Initialize(freeCamera, logger);

        HideGameUi(logger);

        logger.LogInfo("DeathViz FreeCamera: ENTER");
    }

    public void Exit(ManualLogSource logger)
    {
        // Canvases are restored first; each later teardown step is guarded, so this still runs
        // when no camera exists.
        RestoreGameUi();

        if (environmentFilter != null)
        {
            environmentFilter.Dispose();
            environmentFilter = null;
        }

        if (cameraObject != null)
        {
            // Destroy takes effect at the end of the frame, so the fields are nulled now to make
            // IsActive false at once.
            Object.Destroy(cameraObject);
            cameraObject = null;
            freeCamera = null;
        }

        moveVelocity = Vector3.zero;
        smoothedMouseDelta = Vector2.zero;
        hasInitialView = false;
        initialViewPosition = Vector3.zero;
        initialViewRotation = Quaternion.identity;
        // Speed goes back to the field's starting value of 25, so the next Enter does not inherit
        // a scrolled speed.
        initialMoveSpeed = 25f;
        moveSpeed = 25f;

        Cursor.lockState = previousCursorLockState;
        Cursor.visible = previousCursorVisible;

        logger?.LogInfo("DeathViz FreeCamera: EXIT");
    }

    public void ResetView(ManualLogSource logger)
    {
        if (!IsActive || cameraObject == null) return;
        // Without a stored view there is nothing to return to, as after Exit.
        if (!hasInitialView) return;

        cameraObject.transform.position = initialViewPosition;
        cameraObject.transform.rotation = initialViewRotation;

        // Re-derive yaw and pitch so the next UpdateRotation keeps the restored rotation.
        Vector3 euler = cameraObject.transform.eulerAngles;
        yaw = euler.y;
        pitch = NormalizePitch(euler.x);
        moveSpeed = initialMoveSpeed;
        smoothedMouseDelta = Vector2.zero;
        moveVelocity = Vector3.zero;

        logger?.LogInfo("DeathViz FreeCamera: reset view.");
    }

    /// <summary>
    /// Example: camera at (0,5,0), death at (10,0,0). Focus is (10,1,0), the flat offset is
    /// (-10,0,0), normalised to (-1,0,0), so the camera goes to (-4,21,0) and looks down toward the
    /// focus.
    /// </summary>
    public void FocusOnPlayerDeath(Vector3 deathWorldPosition, ManualLogSource logger)
    {
        if (!IsActive || cameraObject == null) return;

        Vector3 focusPoint = deathWorldPosition + Vector3.up * DeathViewFocusHeight;

        Vector3 awayFromDeath =
            Vector3.ProjectOnPlane(
                cameraObject.transform.position - focusPoint,
                Vector3.up
            );

        // If the camera is almost straight above the focus, the flat offset is near zero, so it is
        // taken from behind the camera's current facing.
        if (awayFromDeath.sqrMagnitude < 0.01f)
        {
            awayFromDeath =
                -Vector3.ProjectOnPlane(
                    cameraObject.transform.forward,
                    Vector3.up
                );
        }

        // If the camera also faces straight up or down, world back is the last fallback.
        if (awayFromDeath.sqrMagnitude < 0.01f)
            awayFromDeath = Vector3.back;

        awayFromDeath.Normalize();

        Vector3 viewPosition =
            focusPoint +
            Vector3.up * DeathViewHeight +
            awayFromDeath * DeathViewHorizontalDistance;

        cameraObject.transform.position = viewPosition;

        Vector3 toDeath = focusPoint - cameraObject.transform.position;

        Vector3 direction = toDeath.normalized;
        // LookRotation needs an up vector not parallel to the view. With these constants the view
        // dips about 55 degrees (dot about 0.82), so the Vector3.forward branch is only a guard.
        Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.99f
            ? Vector3.forward
            : Vector3.up;

        cameraObject.transform.rotation = Quaternion.LookRotation(direction, up);

        Vector3 euler = cameraObject.transform.eulerAngles;
        yaw = euler.y;
        pitch = NormalizePitch(euler.x);
        smoothedMouseDelta = Vector2.zero;
        moveVelocity = Vector3.zero;

        // The death view becomes the target for ResetView.
        initialViewPosition = cameraObject.transform.position;
        initialViewRotation = cameraObject.transform.rotation;
        initialMoveSpeed = moveSpeed;
        hasInitialView = true;

        logger?.LogInfo(
            string.Format(
                "DeathViz FreeCamera: focused on player death location {0}.",
                deathWorldPosition
            )
        );
    }

    public void Update()
    {
        Update(true);
    }

    public void Update(bool allowCameraInput)
    {
        if (!IsActive) return;

        // With input disallowed, the cursor is unlocked but kept hidden, and motion is zeroed so
        // the camera does not drift when input returns.
        if (!allowCameraInput)
        {
            // Free the cursor while the layer UI is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;

            smoothedMouseDelta = Vector2.zero;
            moveVelocity = Vector3.zero;
            return;
        }

        // Keep the cursor hidden during free camera look mode.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // Unscaled time keeps the camera moving when Time.timeScale is 0. The clamp caps a 0.5 s
        // hitch at 0.05 s of movement.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);

        // Speed and rotation update before movement, so movement uses this frame's facing.
        UpdateSpeed();
        UpdateRotation(dt);
        UpdateMovement(dt);
    }

    private void UpdateSpeed()
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel");

        if (Mathf.Abs(scroll) > MinCollisionMoveDistance)
        {
            // Each notch scales by 1.15 or 0.85, so up then down is not neutral: 25 becomes 28.75,
            // then about 24.44.
            moveSpeed *= scroll > 0f ? 1.15f : 0.85f;
            moveSpeed = Mathf.Clamp(moveSpeed, MinMoveSpeed, MaxMoveSpeed);
        }
    }

    private void UpdateRotation(float dt)
    {
        // Look works only while the right mouse button is held; on release the smoothed delta is
        // cleared so the next press starts fresh.
        bool mouseLookActive = Input.GetMouseButton(1);

        if (mouseLookActive)
        {
            Vector2 rawMouse = new Vector2(
                Input.GetAxisRaw("Mouse X"),
                Input.GetAxisRaw("Mouse Y")
            );

            // At 60 fps, 1 - exp(-42 × 0.0167) is about 0.50, so half the gap to the raw delta
            // closes each frame.
            float lookLerp = 1f - Mathf.Exp(-MouseLookResponse * dt);
            smoothedMouseDelta = Vector2.Lerp(smoothedMouseDelta, rawMouse, lookLerp);

            yaw += smoothedMouseDelta.x * MouseSensitivity;
            pitch -= smoothedMouseDelta.y * MouseSensitivity;
        }
        else
        {
            smoothedMouseDelta = Vector2.zero;
        }

        // Pitch is clamped short of straight up or down to avoid flipping over the pole, and roll
        // is always zero.
        pitch = Mathf.Clamp(pitch, -89f, 89f);

        cameraObject.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    private void UpdateMovement(float dt)
    {
        Vector3 moveInput = Vector3.zero;
        Transform t = cameraObject.transform;

        if (Input.GetKey(KeyCode.W))
            moveInput += t.forward;

        if (Input.GetKey(KeyCode.S))
            moveInput -= t.forward;

        if (Input.GetKey(KeyCode.D))
            moveInput += t.right;

        if (Input.GetKey(KeyCode.A))
            moveInput -= t.right;

        // Q and E move along world up regardless of pitch, while W/S/A/D follow the camera's
        // facing.
        if (Input.GetKey(KeyCode.Q))
            moveInput -= Vector3.up;

        if (Input.GetKey(KeyCode.E))
            moveInput += Vector3.up;

        // Diagonals such as W+D sum to length about 1.41 and are scaled back to 1; single keys and
        // opposite pairs that cancel are left as they are.
        if (moveInput.sqrMagnitude > 1f)
            moveInput.Normalize();

        float speedMultiplier = 1f;

        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            speedMultiplier = 3f;

        // Checked after Shift, so holding both gives 0.25.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            speedMultiplier = 0.25f;

        Vector3 targetVelocity = moveInput * moveSpeed * speedMultiplier;

        // Faster when accelerating, slightly faster when stopping to reduce mushy feel.
        float response = targetVelocity.sqrMagnitude > MinCollisionMoveDistance
            ? MovementResponse
            : MovementStopResponse;

        float movementLerp = 1f - Mathf.Exp(-response * dt);

        moveVelocity = Vector3.Lerp(
            moveVelocity,
            targetVelocity,
            movementLerp
        );

        // Tiny leftover velocities snap to zero so the lerp does not creep forever.
        if (moveVelocity.sqrMagnitude < 0.0001f)
            moveVelocity = Vector3.zero;

        MoveCameraWithCollision(moveVelocity * dt);
    }

    /// <summary>
    /// Moves the free camera and prevents clipping into collidable world geometry.
    ///
    /// Uses a SphereCast so the camera has a small body instead of acting like a point.
    /// If a wall, floor, or terrain is in the way, the camera movement stops before it can enter that geometry.
    /// Only layers included in the free camera collision mask can block movement.
    /// </summary>
    private void MoveCameraWithCollision(Vector3 displacement)
    {
        if (cameraObject == null) return;

        float distance = displacement.magnitude;

        if (distance < MinCollisionMoveDistance)
            return;

        Vector3 currentPosition = cameraObject.transform.position;
        // Dividing by the already-known magnitude gives the unit direction without a second square
        // root.
        Vector3 direction = displacement / distance;

        int collisionMask = GetFreeCameraCollisionMask();

        RaycastHit hit;
        bool hitSomething = Physics.SphereCast(
            currentPosition,
            CollisionRadius,
            direction,
            out hit,
            distance + CollisionSkin,
            collisionMask,
            QueryTriggerInteraction.Ignore
        );

        if (!hitSomething)
        {
            cameraObject.transform.position = currentPosition + displacement;
            return;
        }

        // Example: a 0.4 move that hits at 0.3 is cut to 0.25. A hit closer than the skin gives
        // zero movement, and the result is never more than requested.
        float allowedDistance = Mathf.Max(0f, hit.distance - CollisionSkin);
        Vector3 allowedMove = direction * Mathf.Min(allowedDistance, distance);

        cameraObject.transform.position = currentPosition + allowedMove;

        // Prevents jitter while sliding along walls.
        moveVelocity = Vector3.ProjectOnPlane(moveVelocity, hit.normal);

        if (moveVelocity.sqrMagnitude < 0.0001f)
            moveVelocity = Vector3.zero;
    }

    /// <summary>
    /// Layers used by the free camera when resolving wall/floor collisions.
    ///
    /// Collidable game geometry such as terrain, walls, buildings, and large props should remain enabled.
    /// UI and non-world utility layers are explicitly ignored.
    /// </summary>
    private static int GetFreeCameraCollisionMask()
    {
        // Prefer "everything except explicit non-world layers" so normal terrain/map collision still works.
        int mask = ~0;

        // Do not collide with the 2D UI layer.
        int uiLayer = LayerMask.NameToLayer("UI");
        // NameToLayer returns -1 for a missing layer name, which is skipped.
        if (uiLayer >= 0)
            mask &= ~(1 << uiLayer);

        // Do not collide with non-world helper objects.
        int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (ignoreRaycastLayer >= 0)
            mask &= ~(1 << ignoreRaycastLayer);

        // Clearing the top bit means layer 31 never blocks the camera.
        mask &= int.MaxValue;

        return mask;
    }

    // Hide all active game canvases while the free camera is active.
    private void HideGameUi(ManualLogSource logger)
    {
        hiddenCanvases.Clear();

        // The whole GameObject is disabled, children included. A nested canvas whose parent was
        // disabled earlier in this loop is no longer active and is skipped, so only the outer
        // canvas is recorded.
        Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();

        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas c = canvases[i];

            if (c == null)
            {
                continue;
            }

            GameObject go = c.gameObject;

            if (go == null)
            {
                continue;
            }

            if (!go.activeInHierarchy)
            {
                continue;
            }

            // Objects without a valid scene, such as prefab assets, are left alone.
            if (!go.scene.IsValid())
            {
                continue;
            }

            hiddenCanvases.Add(c);
            go.SetActive(false);
        }

        logger.LogInfo($"DeathViz FreeCamera: hidden {hiddenCanvases.Count} UI canvases.");
    }

    private void RestoreGameUi()
    {
        // The null checks skip canvases destroyed since they were hidden, such as by a scene
        // unload.
        for (int i = hiddenCanvases.Count - 1; i >= 0; i--)
        {
            Canvas c = hiddenCanvases[i];

            if (c != null && c.gameObject != null)
            {
                c.gameObject.SetActive(true);
            }
        }

        hiddenCanvases.Clear();
    }

    public void SetLayerUiMode(bool enabled, ManualLogSource logger)
    {
        if (!IsActive) return;

        // The cursor is unlocked for the layer UI but stays hidden in both modes. Update reapplies
        // cursor state each frame from its argument, so that argument must agree with this mode.
        Cursor.lockState = enabled ? CursorLockMode.None : CursorLockMode.Locked;

        Cursor.visible = false;

        if (enabled)
        {
            smoothedMouseDelta = Vector2.zero;
            moveVelocity = Vector3.zero;
        }

        logger?.LogInfo("DeathViz FreeCamera: layer UI mode " + (enabled ? "ON" : "OFF"));
    }

    public void SetRenderingEnabled(bool enabled, ManualLogSource logger)
    {
        if (!IsActive) return;

        // Deactivating the object turns off the camera and its filter, but IsActive stays true and
        // Exit still cleans up.
        if (cameraObject.activeSelf != enabled)
        {
            cameraObject.SetActive(enabled);
        }

        logger?.LogInfo("DeathViz FreeCamera: rendering " + (enabled ? "ON" : "OFF"));
    }

    public void OnGUI(float startY)
    {
        if (!IsActive) return;

        // The speed line uses one decimal place; the controls hint sits 20 pixels below it.
        DeathVizScreenUI.Label(
            new Rect(35, startY, 430, 22),
            $"FreeCam speed: {moveSpeed:0.0}",
            14,
            null,
            TMPro.TextAlignmentOptions.Left
        );

        DeathVizScreenUI.Label(
            new Rect(35, startY + 20, 430, 22),
            "WASD/QE | RMB Look | Arrow Keys | Mouse Wheel",
            14,
            null,
            TMPro.TextAlignmentOptions.Left
        );
    }

    /// <summary>
    /// Maps 0 to 360 angles above 180 to negatives: 350 becomes -10, 45 stays 45.
    /// </summary>
    private static float NormalizePitch(float rawEulerX)
    {
        if (rawEulerX > 180f)
            rawEulerX -= 360f;

        return rawEulerX;
    }

    public bool EnvironmentGrayscaleEnabled
    {
        get
        {
            return environmentFilter != null &&
                   environmentFilter.GrayscaleEnabled;
        }
    }

    /// <summary>
    /// Before Enter or after Exit the filter is null, and the grayscale calls do nothing.
    /// </summary>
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
}
