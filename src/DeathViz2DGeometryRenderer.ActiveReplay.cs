/*
 * Rebuilds the "active replay" layer of the 2D death view each time the timeline cursor moves.
 * Player, killer and enemy trails are rebuilt from telemetry samples between the window start and
 * the cursor time, then projected to 2D, and markers are placed at the current position. Trails
 * and markers are tinted by how far the cursor has moved toward the death time, and the matching
 * hover tooltips are replaced. Trails must be rebuilt before markers, because the markers check
 * the trail's point count. Colours should be applied before tooltips are registered, because enemy
 * and projectile tooltips reuse the colour stored on their state. A nested component also rescales
 * line widths every frame against the 2D camera.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

    public sealed partial class DeathViz2DGeometryRenderer
    {
        /// <summary>
        /// Replaces the replay entries in the shared hoverTooltips list with fresh ones for the
        /// objects visible now. Old entries are found only by the phrases in their text, so any new
        /// replay tooltip text must contain one of those phrases, or repeated calls will stack
        /// duplicates.
        /// </summary>
        private void RegisterActiveReplayHoverTargets()
        {
            // Walks backwards so that RemoveAt does not shift an unvisited entry into the current
            // index and skip it.
            for (var i = hoverTooltips.Count - 1; i >= 0; i--)
            {
                var item = hoverTooltips[i];
                // Null entries are left in the list untouched rather than removed.
                if (item == null) continue;

                if (item.text.Contains("REPLAY POSITION")
                    || item.text.Contains("REPLAY TRAIL")
                    || item.text.Contains("ACTIVE REPLAY")
                    || item.text.Contains("ATTACK REPLAY"))
                {
                    hoverTooltips.RemoveAt(i);
                }
            }

            var playerIcon = DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);
            var playerLabel = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);
            // Fallback tooltip with only the label. It is swapped for the health-aware text when
            // the timeline can report the player's health at the cursor.
            var playerTrailTip = "PLAYER REPLAY TRAIL\n" + playerLabel;
            if (timeline != null && timeline.TryGetPlayerHealthAtCursor(out var playerTrailHealth))
            {
                playerTrailTip = DeathVizLabelFormatter.FormatPlayerReplayTrailTooltip(telemetry, playerTrailHealth);
            }

            // Hidden markers get no tooltip, so hover targets follow whatever the Update*Marker
            // methods last set.
            if (playerActiveMarker != null && playerActiveMarker.activeInHierarchy)
            {
                RegisterHoverTooltip2D(
                    "PlayerPath",
                    "PLAYER REPLAY POSITION\n" + playerLabel,
                    playerActiveMarker.transform.position,
                    DeathViz3DStyle.ActivePlayerColor,
                    playerActiveMarker,
                    icon: playerIcon
                );
            }

            // A trail with fewer than two points draws nothing, so it is skipped. The anchor is
            // the last point, which is the cursor-time end of the trail. The full point list lets
            // hovering anywhere along the line, within the path pixel radius, show the tip.
            if (playerActiveTrail != null && playerActiveTrail.gameObject.activeInHierarchy && playerActiveTrail.positionCount >= 2)
            {
                RegisterHoverTooltip2D(
                    "PlayerPath",
                    playerTrailTip,
                    playerActiveTrail.GetPosition(playerActiveTrail.positionCount - 1),
                    DeathViz3DStyle.ActivePlayerColor,
                    playerActiveTrail.gameObject,
                    playerActiveTrail,
                    pathPoints: GetLinePoints2D(playerActiveTrail),
                    pathRadiusPixels: DeathViz3DStyle.HoverTooltipPathRadiusPx,
                    icon: playerIcon
                );
            }

            var killerIcon = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);

            // Killer tooltips use fixed text with no formatted label or health, unlike the
            // player's.
            if (killerActiveMarker != null && killerActiveMarker.activeInHierarchy)
            {
                RegisterHoverTooltip2D(
                    "KillerPath",
                    "KILLER REPLAY POSITION",
                    killerActiveMarker.transform.position,
                    DeathViz3DStyle.ActiveKillerColor,
                    killerActiveMarker,
                    icon: killerIcon
                );
            }

            if (killerActiveTrail != null && killerActiveTrail.gameObject.activeInHierarchy && killerActiveTrail.positionCount >= 2)
            {
                RegisterHoverTooltip2D(
                    "KillerPath",
                    "KILLER REPLAY TRAIL",
                    killerActiveTrail.GetPosition(killerActiveTrail.positionCount - 1),
                    DeathViz3DStyle.ActiveKillerColor,
                    killerActiveTrail.gameObject,
                    killerActiveTrail,
                    pathPoints: GetLinePoints2D(killerActiveTrail),
                    pathRadiusPixels: DeathViz3DStyle.HoverTooltipPathRadiusPx,
                    icon: killerIcon
                );
            }

            // The attacker list and the saw-only list share one routine; the role each list plays
            // comes from each state's layerKey.
            RegisterEnemyReplayHoverTargets2D(attackerReplayStates);
            RegisterEnemyReplayHoverTargets2D(sawOnlyReplayStates);

            RegisterAttackReplay2DHoverTargets();

            // Projectile tooltips are tagged with the projectile id and track so a hover can be
            // tied back to a specific projectile. Entries without a track are skipped because both
            // tooltip builders and the icon resolver read it.
            for (var i = 0; i < projectileReplayStates.Count; i++)
            {
                var state = projectileReplayStates[i];
                if (state == null || state.track == null) continue;

                var endTip = DeathVizProjectileTextPolicy.BuildProjectileReplayEndTooltip(state.track, telemetry, registryService);
                var trailTip = DeathVizProjectileTextPolicy.BuildProjectileReplayTrailTooltip(state.track, telemetry, registryService);

                var projectileIcon = DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(state.track);

                // The triangle head uses the cone hit radius instead of the default marker radius
                // that the constructor would otherwise apply.
                if (state.activeTriangle != null && state.activeTriangle.activeInHierarchy)
                {
                    RegisterHoverTooltip2D(
                        "ProjectilePath",
                        endTip,
                        state.activeTriangle.transform.position,
                        state.color,
                        state.activeTriangle,
                        projectileId: state.id,
                        projectileTrack: state.track,
                        radiusPixels: DeathViz3DStyle.HoverTooltipConeRadiusPx,
                        icon: projectileIcon
                    );
                }

                if (state.activeTrail != null && state.activeTrail.gameObject.activeInHierarchy && state.activeTrail.positionCount >= 2)
                {
                    RegisterHoverTooltip2D(
                        "ProjectilePath",
                        trailTip,
                        state.activeTrail.GetPosition(state.activeTrail.positionCount - 1),
                        state.color,
                        state.activeTrail.gameObject,
                        state.activeTrail,
                        projectileId: state.id,
                        projectileTrack: state.track,
                        pathPoints: GetLinePoints2D(state.activeTrail),
                        pathRadiusPixels: DeathViz3DStyle.HoverTooltipPathRadiusPx,
                        icon: projectileIcon
                    );
                }
            }
        }

        /// <summary>
        /// Registers position and trail tooltips for one list of enemy replay states. A null list
        /// is a no-op.
        /// </summary>
        private void RegisterEnemyReplayHoverTargets2D(List<EnemyReplay2DState> states)
        {
            if (states == null) return;

            for (var i = 0; i < states.Count; i++)
            {
                var state = states[i];
                if (state == null) continue;

                // Only the exact key "attacker_replay_paths" yields the ATTACKER role; any other
                // key, including an empty one, is treated as SAW ONLY. The colour getters below
                // use the same test.
                var roleLabel = state.layerKey == "attacker_replay_paths" ? "ATTACKER" : "SAW ONLY";
                var baseLabel = DeathVizLabelFormatter.FormatEnemyRoleLabel(roleLabel, state.snapshot, registryService, true);
                // The role label is built first and then passed through the status-aware builder,
                // which receives it as its base text.
                var label = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(state.snapshot, baseLabel);

                var enemyIcon = DeathVizRuntimeEnemyIconResolver.ResolveEnemySnapshot(state.snapshot);

                if (state.activeMarker != null && state.activeMarker.activeInHierarchy)
                {
                    // Text is the state's replayTitle followed by " POSITION" or " TRAIL", then
                    // the label on a new line.
                    RegisterHoverTooltip2D(
                        state.layerKey,
                        state.replayTitle + " POSITION\n" + label,
                        state.activeMarker.transform.position,
                        state.color,
                        state.activeMarker,
                        icon: enemyIcon
                    );
                }

                if (state.activeTrail != null && state.activeTrail.gameObject.activeInHierarchy && state.activeTrail.positionCount >= 2)
                {
                    RegisterHoverTooltip2D(
                        state.layerKey,
                        state.replayTitle + " TRAIL\n" + label,
                        state.activeTrail.GetPosition(state.activeTrail.positionCount - 1),
                        state.color,
                        state.activeTrail.gameObject,
                        state.activeTrail,
                        pathPoints: GetLinePoints2D(state.activeTrail),
                        pathRadiusPixels: DeathViz3DStyle.HoverTooltipPathRadiusPx,
                        icon: enemyIcon
                    );
                }
            }
        }

        /// <summary>
        /// Recolours every active replay visual for the current cursor position. Each trail gets a
        /// gradient from a fixed start colour at its oldest point to the time-dependent colour at
        /// the cursor end, and its marker gets the cursor colour. Enemy and projectile states keep
        /// that colour in state.color for later tooltip registration; the player and killer colours
        /// are not stored.
        /// </summary>
        private void ApplyActiveReplayColors()
        {
            // 0 at the window start and 1 at the death time; see GetCursorNormalizedTime.
            var normalizedTime = GetCursorNormalizedTime();

            var playerColor = DeathViz3DStyle.GetActivePlayerTimeColor(normalizedTime);
            ApplyLineGradient(
                playerActiveTrail,
                DeathViz3DStyle.ActivePlayerTimeStartColor,
                playerColor
            );

            ApplyObjectColor(playerActiveMarker, playerColor);

            var killerColor = DeathViz3DStyle.GetActiveKillerTimeColor(normalizedTime);
            ApplyLineGradient(
                killerActiveTrail,
                DeathViz3DStyle.ActiveKillerTimeStartColor,
                killerColor
            );

            ApplyObjectColor(killerActiveMarker, killerColor);

            ApplyEnemyReplayColors(attackerReplayStates, normalizedTime);

            ApplyEnemyReplayColors(sawOnlyReplayStates, normalizedTime);

            for (var i = 0; i < projectileReplayStates.Count; i++)
            {
                var state = projectileReplayStates[i];
                if (state == null || state.track == null) continue;

                // Projectile colour comes from the projectile visual policy and does not depend on
                // cursor time, so the trail is drawn in one solid colour rather than a gradient.
                var color = DeathVizProjectileVisualPolicy.GetActiveColor(state.track, telemetry);
                state.color = color;

                ApplyLineColor(state.activeTrail, color);
                // The triangle is forced fully opaque while keeping the RGB, so it stays visible
                // even when the trail colour is translucent.
                ApplyObjectColor(state.activeTriangle, new Color(color.r, color.g, color.b, 1f));
            }
        }

        /// <summary>
        /// Same gradient scheme as the player and killer, with the palette chosen per state by
        /// layerKey. A null list is a no-op.
        /// </summary>
        private void ApplyEnemyReplayColors(List<EnemyReplay2DState> states, float normalizedTime)
        {
            if (states == null) return;

            for (var i = 0; i < states.Count; i++)
            {
                var state = states[i];
                if (state == null) continue;

                var startColor = GetEnemyReplayStartColor2D(state.layerKey);
                var cursorColor = GetEnemyReplayCursorColor2D(state.layerKey, normalizedTime);

                // Stored before the line and marker are touched so that a later hover registration
                // uses the same colour even when activeTrail or activeMarker is null.
                state.color = cursorColor;

                ApplyLineGradient(
                    state.activeTrail,
                    startColor,
                    cursorColor
                );

                ApplyObjectColor(state.activeMarker, cursorColor);
            }
        }

        /// <summary>
        /// The attacker start colour applies only to "attacker_replay_paths"; every other key gets
        /// the saw-only start colour.
        /// </summary>
        private Color GetEnemyReplayStartColor2D(string layerKey)
        {
            if (layerKey == "attacker_replay_paths")
            {
                return DeathViz3DStyle.GetActiveAttackerTimeStartColor();
            }

            return DeathViz3DStyle.GetActiveSawOnlyTimeStartColor();
        }

        /// <summary>
        /// Cursor-time colour, with the same key rule as the start colour above.
        /// </summary>
        private Color GetEnemyReplayCursorColor2D(string layerKey, float normalizedTime)
        {
            if (layerKey == "attacker_replay_paths")
            {
                return DeathViz3DStyle.GetActiveAttackerTimeColor(normalizedTime);
            }

            return DeathViz3DStyle.GetActiveSawOnlyTimeColor(normalizedTime);
        }

        /// <summary>
        /// Rebuilds the player's active trail up to cursorT; the marker is placed separately by
        /// UpdateActivePlayerMarker.
        /// </summary>
        private void UpdateActivePlayerTrail(float cursorT)
        {
            UpdateActiveTrailFromPlayerSamples(
                playerActiveTrail,
                cursorT
            );
        }

        /// <summary>
        /// Shows the player marker only when the player path layer is enabled, the trail already
        /// has at least two points, and the timeline can give a position at the cursor. The
        /// position is projected into the 2D overlay space; in every other case the marker is
        /// hidden, which also removes its hover target.
        /// </summary>
        private void UpdateActivePlayerMarker()
        {
            if (playerActiveMarker == null) return;

            // Reads the trail as it stands now, so UpdateActivePlayerTrail must run first in the
            // same update or the marker follows a stale trail.
            var hasTrail = playerActiveTrail != null && playerActiveTrail.positionCount >= 2;

            if (layerControls.ShowPlayerPath && hasTrail && timeline.TryGetPlayerPositionAtCursor(out var position))
            {
                playerActiveMarker.SetActive(true);
                playerActiveMarker.transform.position = Project(position);
            }
            else
            {
                playerActiveMarker.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the killer's trail from the window start to cursorT. Every early return leaves
        /// the line's previous positions in place rather than clearing them.
        /// </summary>
        private void UpdateActiveKillerTrail(float cursorT)
        {
            if (killerActiveTrail == null || telemetry == null || telemetry.death == null || telemetry.death.killer == null) return;
            if (timeline == null) return;

            var killerId = telemetry.death.killer.id;
            // An empty killer id also returns before sampling, leaving the trail unchanged.
            if (string.IsNullOrEmpty(killerId)) return;

            // yOffset is 0 because the points are flattened by ProjectWorldPoints straight after.
            var worldPoints = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
                telemetry,
                killerId,
                timeline.WindowStartTime,
                cursorT,
                yOffset: 0f
            );
            SetLinePositions(killerActiveTrail, ProjectWorldPoints(worldPoints));
        }

        /// <summary>
        /// Same gating as the player marker, using the killer path toggle and the killer's position
        /// at the cursor.
        /// </summary>
        private void UpdateActiveKillerMarker()
        {
            if (killerActiveMarker == null) return;

            var hasTrail = killerActiveTrail != null && killerActiveTrail.positionCount >= 2;

            if (layerControls.ShowKillerPath && hasTrail && timeline.TryGetKillerPositionAtCursor(out var position))
            {
                killerActiveMarker.SetActive(true);
                killerActiveMarker.transform.position = Project(position);
            }
            else
            {
                killerActiveMarker.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds every enemy trail in one list up to cursorT, or hides them all when the layer
        /// is not visible. Unlike the player and killer, the marker is placed on the last projected
        /// trail point instead of a separately queried timeline position. For example, an enemy
        /// with only one sample before the cursor gets one point, so both its trail and its marker
        /// are hidden.
        /// </summary>
        private void UpdateActiveEnemyReplay(
            float cursorT,
            List<EnemyReplay2DState> states,
            bool visible)
        {
            // A missing timeline leaves all states as they were, including their visibility.
            if (states == null || timeline == null) return;

            for (var i = 0; i < states.Count; i++)
            {
                var state = states[i];
                if (state == null) continue;

                if (!visible)
                {
                    // The point count is cleared as well as the object deactivated, so the
                    // positionCount >= 2 check in hover registration also fails.
                    if (state.activeTrail != null) state.activeTrail.positionCount = 0;
                    if (state.activeTrail != null && state.activeTrail.gameObject != null) state.activeTrail.gameObject.SetActive(false);
                    if (state.activeMarker != null) state.activeMarker.SetActive(false);
                    continue;
                }

                var worldPoints = DeathVizReplaySampleResolver.BuildEnemyWorldTrailUpToTime(
                    telemetry,
                    state.enemyId,
                    timeline.WindowStartTime,
                    cursorT,
                    yOffset: 0f
                );

                var projectedPoints = ProjectWorldPoints(worldPoints);
                SetLinePositions(state.activeTrail, projectedPoints);

                if (state.activeTrail != null && state.activeTrail.gameObject != null)
                {
                    // The trail object is only active with at least two points, matching the
                    // threshold used for tooltips and markers.
                    state.activeTrail.gameObject.SetActive(projectedPoints.Count >= 2);
                }

                if (state.activeMarker != null)
                {
                    if (projectedPoints.Count >= 2)
                    {
                        state.activeMarker.SetActive(true);
                        // The last point is the enemy's sampled position closest to the cursor
                        // time.
                        state.activeMarker.transform.position = projectedPoints[projectedPoints.Count - 1];
                    }
                    else
                    {
                        state.activeMarker.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Samples the player's world path from the timeline window start to cursorT, projects it,
        /// and writes it into the given line. A null line or timeline leaves it untouched.
        /// </summary>
        private void UpdateActiveTrailFromPlayerSamples(
            LineRenderer line,
            float cursorT)
        {
            if (line == null || timeline == null) return;

            var worldPoints = DeathVizReplaySampleResolver.BuildPlayerWorldTrailUpToTime(
                telemetry,
                timeline.WindowStartTime,
                cursorT,
                yOffset: 0f
            );
            SetLinePositions(line, ProjectWorldPoints(worldPoints));
        }

        /// <summary>
        /// Fraction of the way from the window start to the death time reached by the cursor,
        /// clamped to [0,1]. For example, start 10, death 20 and cursor 15 gives 0.5, while a
        /// cursor of 25 gives 1. A missing timeline, or a window shorter than 0.001 seconds,
        /// returns 1 so colours show their end-of-window state instead of dividing by a near-zero
        /// span.
        /// </summary>
        private float GetCursorNormalizedTime()
        {
            if (timeline == null || Mathf.Abs(timeline.DeathTime - timeline.WindowStartTime) < 0.001f)
            {
                return 1f;
            }

            return Mathf.Clamp01(Mathf.InverseLerp(
                timeline.WindowStartTime,
                timeline.DeathTime,
                timeline.CursorTime
            ));
        }

        /// <summary>
        /// Replaces the line's gradient with a new two-colour one; a null line is ignored.
        /// </summary>
        private void ApplyLineGradient(
            LineRenderer line,
            Color startColor,
            Color endColor)
        {
            if (line == null) return;

            line.colorGradient = DeathViz3DStyle.CreateGradient(
                startColor,
                endColor
            );
        }

        private void ApplyObjectColor(
            GameObject obj,
            Color color)
        {
            if (obj == null) return;

            // In Unity, reading Renderer.material gives this renderer its own material instance,
            // so tinting one marker does not recolour others that share the material asset.
            var renderer = obj.GetComponent<Renderer>();
            if (renderer != null && renderer.material != null)
            {
                renderer.material.color = color;
            }
        }

        /// <summary>
        /// Sets both ends to the same colour, which gives a flat, ungraded line.
        /// </summary>
        private void ApplyLineColor(
            LineRenderer line,
            Color color)
        {
            if (line == null) return;

            line.startColor = color;
            line.endColor = color;
        }

        private bool lastBuiltOverlayDepthTest = false;

        /// <summary>
        /// Visibility toggles; the marker updates read ShowPlayerPath and ShowKillerPath from here.
        /// </summary>
        private readonly DeathVizLayerControls layerControls = new DeathVizLayerControls();
        private readonly Dictionary<string, GameObject> layerRoots = new Dictionary<string, GameObject>();
        private readonly List<LayeredLabel> labels = new List<LayeredLabel>();
        private readonly List<LayeredLabel> activeAttackReplayLabels = new List<LayeredLabel>();
        /// <summary>
        /// Shared tooltip list. Replay entries in it are removed and re-added by
        /// RegisterActiveReplayHoverTargets, while other entries are kept.
        /// </summary>
        private readonly List<HoverTooltip2DItem> hoverTooltips = new List<HoverTooltip2DItem>();
        private readonly List<ProjectileContext2DObject> projectileContextObjects = new List<ProjectileContext2DObject>();

        /// <summary>
        /// Per-object replay state. The lists are filled elsewhere and walked here for trail
        /// updates, colouring and tooltips.
        /// </summary>
        private readonly List<ProjectileReplay2DState> projectileReplayStates = new List<ProjectileReplay2DState>();
        private readonly List<AttackReplay2DState> attackReplayStates = new List<AttackReplay2DState>();
        /// <summary>
        /// The attacker and saw-only lists hold the same state type; which role each state plays
        /// comes from its layerKey.
        /// </summary>
        private readonly List<EnemyReplay2DState> attackerReplayStates = new List<EnemyReplay2DState>();
        private readonly List<EnemyReplay2DState> sawOnlyReplayStates = new List<EnemyReplay2DState>();

        private readonly List<GameObject> enemyRoleBaseMarkers = new List<GameObject>();
        /// <summary>
        /// Starts as NaN, which compares unequal to every float, itself included.
        /// </summary>
        private float lastCursorT = float.NaN;
        private bool lastAppliedOverlayDepthTest = false;
        private List<Vector3> playerContextFullPath2D = new List<Vector3>();
        private List<Vector3> killerContextFullPath2D = new List<Vector3>();
        private readonly List<EnemyContextPath2DState> enemyContextPathStates = new List<EnemyContextPath2DState>();
        /// <summary>
        /// Text label tied to a layer and an overlay position, with optional projectile identity;
        /// stableSlotIndex defaults to 0.
        /// </summary>
        private class LayeredLabel
        {
            public string layerKey;
            public string text;
            public Vector3 overlayWorldPos;
            public Color color;
            public int stableSlotIndex;
            public string projectileId;
            public ProjectileTrack projectileTrack;

            public LayeredLabel(string layerKey, string text, Vector3 overlayWorldPos, Color color, string projectileId = null, ProjectileTrack projectileTrack = null, int stableSlotIndex = 0)
            {
                this.layerKey = layerKey;
                this.text = text;
                this.overlayWorldPos = overlayWorldPos;
                this.color = color;
                this.stableSlotIndex = stableSlotIndex;
                this.projectileId = projectileId;
                this.projectileTrack = projectileTrack;
            }
        }

        /// <summary>
        /// Replay visuals for one projectile. color is overwritten on every ApplyActiveReplayColors
        /// call, and id tags its hover tooltips.
        /// </summary>
        private class ProjectileReplay2DState
        {
            public ProjectileTrack track;
            public LineRenderer activeTrail;
            public GameObject activeTriangle;
            public Color color;
            public string id = "";
            public float width;
            public float markerScale;
        }

        /// <summary>
        /// Visuals and data for one replayed attack event. hitKind starts as "unknown" and color as
        /// white until they are set.
        /// </summary>
        private class AttackReplay2DState
        {
            public int index;
            public TelemetryEvent evt;
            public DeathVizDotReplayGroup dotGroup;
            public LineRenderer pulseLine;
            public LineRenderer pulseRing;
            public GameObject pulseMarker;
            public readonly List<LineRenderer> pulseShapeLines = new List<LineRenderer>();
            public readonly List<GameObject> pulseAuxMarkers = new List<GameObject>();
            public readonly List<Vector3> pulseAuxMarkerBaseScales = new List<Vector3>();
            public readonly List<GameObject> pulseDotMarkers = new List<GameObject>();
            public readonly List<Vector3> pulseDotMarkerBaseScales = new List<Vector3>();
            public Vector3 markerBaseScale = Vector3.one;
            public string hitKind = "unknown";
            public Color color = Color.white;
        }

        /// <summary>
        /// Replay visuals for one enemy. enemyId selects the telemetry samples, layerKey selects
        /// the role label and palette, and color holds the last cursor colour applied.
        /// </summary>
        private class EnemyReplay2DState
        {
            public EnemySnapshot snapshot;
            public string enemyId = "";
            public string layerKey = "";
            public string replayTitle = "";
            public LineRenderer activeTrail;
            public GameObject activeMarker;
            public Color color;
        }

        /// <summary>
        /// Full 2D context path for one enemy, kept together with the line that draws it.
        /// </summary>
        private class EnemyContextPath2DState
        {
            public LineRenderer line;
            public string enemyId = "";
            public string layerKey = "";
            public List<Vector3> fullPoints = new List<Vector3>();
        }

        /// <summary>
        /// Context visuals for one projectile: spawn object, path line and path-end object.
        /// </summary>
        private class ProjectileContext2DObject
        {
            public ProjectileTrack track;
            public string id = "";
            public GameObject spawnObject;
            public LineRenderer pathObject;
            public GameObject pathEndObject;
        }

        /// <summary>
        /// One hover target: where it is anchored, what it says and shows, and the radii used to
        /// hit-test the point and, when pathPoints is set, the whole line.
        /// </summary>
        private class HoverTooltip2DItem
        {
            public string layerKey;
            public string text;
            public Vector3 overlayWorldPos;
            public Color color;
            public GameObject sourceObject;
            public LineRenderer sourceLine;
            public string projectileId;
            public ProjectileTrack projectileTrack;
            public float radiusPixels;
            public float worldRadius;
            public float pathRadiusPixels;
            public List<Vector3> pathPoints;
            public Texture2D icon;

            public HoverTooltip2DItem(
                string layerKey,
                string text,
                Vector3 overlayWorldPos,
                Color color,
                GameObject sourceObject = null,
                LineRenderer sourceLine = null,
                string projectileId = null,
                ProjectileTrack projectileTrack = null,
                float radiusPixels = 0f,
                List<Vector3> pathPoints = null,
                float pathRadiusPixels = 0f,
                Texture2D icon = null,
                float worldRadius = 0f)
            {
                this.layerKey = layerKey;
                this.text = text;
                this.overlayWorldPos = overlayWorldPos;
                this.color = color;
                this.sourceObject = sourceObject;
                this.sourceLine = sourceLine;
                this.projectileId = projectileId;
                this.projectileTrack = projectileTrack;
                // Zero or negative radii fall back to the style defaults. For example, a
                // radiusPixels of 0 becomes HoverTooltipMarkerRadiusPx, and a negative worldRadius
                // is raised to 0.
                this.radiusPixels = radiusPixels > 0f ? radiusPixels : DeathViz3DStyle.HoverTooltipMarkerRadiusPx;
                this.worldRadius = Mathf.Max(0f, worldRadius);
                this.pathPoints = pathPoints;
                this.pathRadiusPixels = pathRadiusPixels > 0f ? pathRadiusPixels : DeathViz3DStyle.HoverTooltipPathRadiusPx;
                this.icon = icon;
            }
        }

        /// <summary>
        /// Keeps footpath width readable without changing marker scales.
        /// Line widths are stored in world units in Unity's LineRenderer (they do not
        /// automatically track camera distance, similar to SpriteRenderer).
        /// </summary>
        private sealed class DeathViz2DLineZoomWidthStabilizer : MonoBehaviour
        {
            /// <summary>
            /// Set by Configure. hasCurrentWidth stays false until the first successful ApplyWidth,
            /// so that first call snaps to the target instead of easing from 0.
            /// </summary>
            private LineRenderer line;
            private float baseWidth;
            private float currentWidth;
            private bool hasCurrentWidth;
            private bool useResponsivePathWidth;

            /// <summary>
            /// Must be called before the component does anything; until then line is null and
            /// ApplyWidth returns. The base width is floored at 0.001. Whether the line is treated
            /// as a responsive path is decided once from its object name here, so a later rename
            /// has no effect.
            /// </summary>
            public void Configure(LineRenderer line, float baseWidth)
            {
                this.line = line;
                this.baseWidth = Mathf.Max(0.001f, baseWidth);
                useResponsivePathWidth = IsResponsivePathLine(line);
                ApplyWidth(immediate: true);
            }

            /// <summary>
            /// Runs after Update, so width follows any camera zoom or move made earlier in the same
            /// frame.
            /// </summary>
            private void LateUpdate()
            {
                ApplyWidth(immediate: false);
            }

            /// <summary>
            /// Any early return keeps the width from the previous frame. Responsive path lines ease
            /// toward the target, while other lines, the first application and immediate calls snap
            /// straight to it.
            /// </summary>
            private void ApplyWidth(bool immediate)
            {
                if (line == null || line.positionCount <= 0) return;

                // The camera is searched for again on every call, so a change of active camera is
                // picked up on the next frame.
                var camera = FindDeathViz2DCamera();
                if (camera == null) return;

                // Depth of the line's bounds centre along the camera's forward axis; only
                // perspective cameras use it.
                var forwardDepth = GetForwardDepth(camera, line.bounds.center);
                var worldUnitsPerPixel = GetWorldUnitsPerPixel(camera, forwardDepth);
                if (worldUnitsPerPixel <= 0f) return;

                // Game paths are already authored around a readable zoom. Keep that distance
                // calibration, then amplify relative footpath strength while zoomed out and
                // collapse it while zoomed in. Secondary overlays still remain flat.
                var targetWidth = useResponsivePathWidth
                    ? GetResponsivePathWidth(camera, worldUnitsPerPixel, forwardDepth)
                    : GetStabilizedNonPathWidth(worldUnitsPerPixel);

                if (!hasCurrentWidth || immediate || !useResponsivePathWidth)
                {
                    currentWidth = targetWidth;
                    hasCurrentWidth = true;
                }
                else
                {
                    // Exponential smoothing that does not depend on frame rate, using unscaled
                    // time so it still moves when the game's time scale is 0. For example, a speed
                    // of 10 and a delta of 0.016 s give a blend of about 0.148 of the remaining
                    // gap per frame.
                    var blend = 1f - Mathf.Exp(-DeathViz2DStyle.ResponsivePathWidthResponseSpeed * Time.unscaledDeltaTime);
                    currentWidth = Mathf.Lerp(currentWidth, targetWidth, blend);
                }

                line.startWidth = currentWidth;
                line.endWidth = currentWidth;
            }

            /// <summary>
            /// Converts the base width into a reference pixel width, scales it by the zoom
            /// multiplier, clamps it to the min and max pixel sizes, and then converts it back to
            /// world units at the current scale. For example, a 900 px viewport gives a reference
            /// of 0.1 units per pixel, so a base width of 0.5 is 5 px before the floor and
            /// multiplier. A viewport height of 1 px or less returns the base width unchanged.
            /// </summary>
            private float GetResponsivePathWidth(Camera camera, float worldUnitsPerPixel, float forwardDepth)
            {
                var viewportHeight = GetCameraPixelHeight(camera);
                if (viewportHeight <= 1f) return baseWidth;

                var referenceWorldUnitsPerPixel = 90f / viewportHeight;
                var referenceWidthPixels = Mathf.Max(
                    DeathViz2DStyle.ResponsivePathReferenceScreenPixels,
                    baseWidth / Mathf.Max(0.000001f, referenceWorldUnitsPerPixel)
                );

                var widthPixels = Mathf.Clamp(
                    referenceWidthPixels * GetZoomWidthMultiplier(camera, forwardDepth),
                    DeathViz2DStyle.ResponsivePathMinScreenPixels,
                    DeathViz2DStyle.ResponsivePathMaxScreenPixels
                );

                return worldUnitsPerPixel * widthPixels;
            }

            /// <summary>
            /// Keeps non-path lines at least LineWidthMinScreenPixels wide on screen and never
            /// thinner than their base width, then caps the result at LineWidthMaxWorldWidth. The
            /// cap wins even when the base width is larger. For example, at 0.05 units per pixel
            /// and a 2 px minimum, a base width of 0.06 stays 0.06 and a base width of 0.08 stays
            /// 0.08, both below the cap.
            /// </summary>
            private float GetStabilizedNonPathWidth(float worldUnitsPerPixel)
            {
                var desiredVisiblePixels = worldUnitsPerPixel * DeathViz2DStyle.LineWidthMinScreenPixels;
                return Mathf.Min(Mathf.Max(baseWidth, desiredVisiblePixels), DeathViz2DStyle.LineWidthMaxWorldWidth);
            }

            /// <summary>
            /// Zoom is measured as the orthographic size, or for a perspective camera as the
            /// half-height of the view at the line's depth, which is on the same scale. The value
            /// is clamped to the style's range and mapped with a SmoothStep curve: at the minimum
            /// it gives the zoomed-in multiplier, at the default size exactly 1, and at the maximum
            /// the zoomed-out multiplier.
            /// </summary>
            private static float GetZoomWidthMultiplier(Camera camera, float forwardDepth)
            {
                if (camera == null) return 1f;

                var zoomStrength = camera.orthographic
                    ? camera.orthographicSize
                    : Mathf.Max(0.01f, forwardDepth) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);

                var normalized = Mathf.Clamp(zoomStrength, DeathViz2DStyle.MinOrthographicSize, DeathViz2DStyle.MaxOrthographicSize);

                // Near the original game zoom keep roughly 1:1 width. Dezoomed views become clearly
                // more forceful; very close views become only slightly thinner.
                if (normalized <= DeathViz2DStyle.DefaultOrthographicSize)
                {
                    var z = Mathf.InverseLerp(DeathViz2DStyle.MinOrthographicSize, DeathViz2DStyle.DefaultOrthographicSize, normalized);
                    z = Mathf.SmoothStep(0f, 1f, z);
                    return Mathf.Lerp(DeathViz2DStyle.ResponsivePathZoomedInMultiplier, 1.00f, z);
                }

                var zOut = Mathf.InverseLerp(DeathViz2DStyle.DefaultOrthographicSize, DeathViz2DStyle.MaxOrthographicSize, normalized);
                zOut = Mathf.SmoothStep(0f, 1f, zOut);
                return Mathf.Lerp(1.00f, DeathViz2DStyle.ResponsivePathZoomedOutMultiplier, zOut);
            }

            /// <summary>
            /// Case-insensitive substring test on the GameObject name, so a name such as
            /// "PlayerPath" qualifies. A null line is treated as a non-path line.
            /// </summary>
            private static bool IsResponsivePathLine(LineRenderer line)
            {
                if (line == null || line.gameObject == null) return false;
                var name = line.gameObject.name.ToLowerInvariant();
                return name.Contains("path")
                    || name.Contains("trail")
                    || name.Contains("tether")
                    || name.Contains("movement");
            }

            /// <summary>
            /// Signed distance in front of the camera. A point behind it comes out negative, and
            /// the perspective callers then raise it to 0.01.
            /// </summary>
            private static float GetForwardDepth(Camera camera, Vector3 worldPoint)
            {
                if (camera == null) return 0f;
                return Vector3.Dot(
                    worldPoint - camera.transform.position,
                    camera.transform.forward
                );
            }

            /// <summary>
            /// World units covered by one screen pixel at the given depth. For an orthographic
            /// camera this is the full view height (2 × size) divided by the pixel height; for
            /// example, size 30 on 600 px gives 0.1. A height of 1 px or less returns 0, which
            /// makes ApplyWidth skip the update.
            /// </summary>
            private static float GetWorldUnitsPerPixel(Camera camera, float forwardDepth)
            {
                if (camera == null) return 0f;

                var viewportHeight = GetCameraPixelHeight(camera);
                if (viewportHeight <= 1f) return 0f;

                if (camera.orthographic)
                {
                    return (camera.orthographicSize * 2f) / viewportHeight;
                }

                var depth = Mathf.Max(0.01f, forwardDepth);
                var visibleHeight = 2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                return visibleHeight / viewportHeight;
            }

            private static float GetCameraPixelHeight(Camera camera)
            {
                if (camera == null) return 0f;

                // Prefer the render target. The height is kept at 1 or more so that width
                // calculations never divide by zero.
                if (camera.targetTexture != null)
                {
                    return Mathf.Max(1f, (float)camera.targetTexture.height);
                }

                return Mathf.Max(1f, (float)camera.pixelHeight);
            }

            /// <summary>
            /// Prefer the DeathViz 2D orthographic camera.
            /// </summary>
            private static Camera FindDeathViz2DCamera()
            {
                // Picks the highest-scoring camera among those that are enabled, active and whose
                // culling mask includes the overlay layer. The bonuses rank a matching name first
                // (1e9), then orthographic (1e8), then a render texture (1e7), plus 1e6 per unit
                // of depth and the pixel area. Because the comparison is strict, the first camera
                // wins a tie, and null is returned when no camera qualifies.
                var cameras = Camera.allCameras;
                Camera best = null;
                var bestScore = float.MinValue;
                var requiredLayerMask = 1 << DeathVizEnvironmentFilter.DeathVizOverlayLayer;

                for (var i = 0; i < cameras.Length; i++)
                {
                    var camera = cameras[i];
                    if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if ((camera.cullingMask & requiredLayerMask) == 0)
                    {
                        continue;
                    }

                    var score = 0f;

                    if (camera.orthographic) score += 100000000f;
                    if (camera.targetTexture != null) score += 10000000f;

                    score += camera.pixelWidth * camera.pixelHeight;
                    score += camera.depth * 1000000f;

                    var name = camera.gameObject.name.ToLowerInvariant();
                    // Plain substring matching, so any name containing "2d" earns the bonus.
                    if (name.Contains("deathviz2d") || name.Contains("topdown") || name.Contains("2d"))
                    {
                        score += 1000000000f;
                    }

                    if (score > bestScore)
                    {
                        best = camera;
                        bestScore = score;
                    }
                }

                return best;
            }
        }
    }
