    /*
     * Builds and updates the active 3D death-replay visuals for the player, the killer, enemies
     * and projectiles, and collects their hover labels and tooltip targets. Each projectile trail
     * comes from one of two paths: a two-point spawn-to-hit interpolation for tracks with a single
     * sample backed by damage evidence, or the shared replay resolver for all other tracks. Colour
     * helpers map the timeline cursor onto a 0..1 fraction of the replay window, and trails and
     * markers are shaded from it. The label and hover collectors read the live LineRenderers and
     * cones, so they only report objects that are active and have at least two points. The nested
     * state classes and list fields at the end hold the per-object renderers that these methods
     * update each frame.
     */
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;

    public partial class TelemetryGeometryRenderer
    {
        /// <summary>
        /// Places the arrow cone at the head of a projectile trail and points it along the final
        /// travel direction. The cone is hidden whenever no usable trail or direction exists.
        /// </summary>
        private void UpdateProjectileReplay3DCone(
            ProjectileReplay3DState state,
            List<Vector3> trail)
        {
            // One point has no direction, so fewer than two points also hides the cone. The inner
            // check hides it only when the state and cone exist to be hidden.
            if (state == null ||
                state.cone == null ||
                trail == null ||
                trail.Count < 2)
            {
                if (state != null && state.cone != null)
                    state.cone.SetActive(false);

                return;
            }

            Vector3 direction;

            // The direction comes from the shared helper, not from the last two points, so a trail
            // whose end direction it cannot resolve (for example, repeated end points) hides the
            // cone instead of rotating it toward an undefined heading.
            if (!TryGetProjectilePathEndDirection(trail, out direction))
            {
                state.cone.SetActive(false);
                return;
            }

            // The trail is ordered from oldest to newest, so the last element is the current head
            // where the cone sits.
            Vector3 endWorldPos = trail[trail.Count - 1];

            state.cone.SetActive(true);
            state.cone.transform.position = endWorldPos;

            // LookRotation needs an up vector that is not parallel to the forward direction. When
            // the direction is within about 11 degrees of straight up or down (|dot| > 0.98),
            // world right replaces world up so the rotation stays well defined.
            Vector3 safeUp =
                Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f
                    ? Vector3.right
                    : Vector3.up;

            state.cone.transform.rotation =
                Quaternion.LookRotation(direction, safeUp);
        }

        /// <summary>
        /// Cone size is set by the shared projectile visual policy for the given track, so 3D cone
        /// length and radius stay consistent with other projectile views.
        /// </summary>
        private float GetReplayProjectile3DConeLength(ProjectileTrack track)
        {
            return DeathVizProjectileVisualPolicy.Get3DPathEndConeLength(track);
        }

        private float GetReplayProjectile3DConeRadius(ProjectileTrack track)
        {
            return DeathVizProjectileVisualPolicy.Get3DPathEndConeRadius(track);
        }

        /// <summary>
        /// Life-window checks need the death time from a ready timeline. Before the timeline is
        /// ready, every projectile counts as not alive.
        /// </summary>
        private bool IsProjectileReplay3DAliveAtTime(ProjectileTrack track, float t)
        {
            if (replayTimeline == null || !replayTimeline.IsReady)
                return false;

            return DeathVizProjectileReplayResolver.IsProjectileAliveAtTime(
                track,
                t,
                replayTimeline.DeathTime);
        }

        /// <summary>
        /// Returns the world-space trail from the projectile's start up to replay time t. A
        /// single-sample damage-backed track gets a synthetic two-point trail. Any case it declines
        /// falls through to the general resolver.
        /// </summary>
        private List<Vector3> BuildProjectileReplay3DTrailUpToTime(
            string projectileId,
            ProjectileTrack track,
            float t)
        {
            List<Vector3> oneSamplePoints;

            // When the one-sample builder returns false, either because the track does not qualify
            // or because the projectile has not yet moved past 0.05 units, the general resolver
            // below is used instead.
            if (TryBuildOneSampleDamageBackedProjectileReplay3DTrail(
                projectileId,
                track,
                t,
                out oneSamplePoints))
            {
                return oneSamplePoints;
            }

            // The trailing false flag and the fallback-start callback are passed in the same way
            // as to the other resolver calls in this file.
            return DeathVizProjectileReplayResolver.BuildProjectileWorldTrailUpToTime(
                telemetry,
                track,
                t,
                replayTimeline.WindowStartTime,
                replayTimeline.WindowStartTime,
                replayTimeline.DeathTime,
                TryResolveKillingProjectileReplayFallbackStart3D,
                false);
        }

        /// <summary>
        /// Decides whether a replay object should be created for a single-sample projectile. The
        /// track must qualify, and an end point with a hit time must resolve. The position and time
        /// results are discarded here.
        /// </summary>
        private bool ShouldCreateOneSampleDamageBackedProjectileReplay3D(
            string projectileId,
            ProjectileTrack track)
        {
            if (!IsOneSampleDamageBackedProjectileReplay3D(track))
                return false;

            Vector3 sourceWorldPos;
            float hitT;

            return TryGetOneSampleProjectileReplay3DEnd(
                projectileId,
                track,
                out sourceWorldPos,
                out hitT);
        }

        /// <summary>
        /// A track qualifies only with exactly one sample, path evidence, and either a recorded
        /// player hit or damage evidence. Tracks with two or more samples always use the general
        /// resolver.
        /// </summary>
        private bool IsOneSampleDamageBackedProjectileReplay3D(ProjectileTrack track)
        {
            return track != null &&
                   track.samples != null &&
                   track.samples.Count == 1 &&
                   track.has_projectile_path_evidence &&
                   (track.hit_player || track.has_damage_evidence);
        }

        /// <summary>
        /// Mirrors the time window used by TryBuildOneSampleDamageBackedProjectileReplay3DTrail, so
        /// visibility and trail building agree on when the projectile exists.
        /// </summary>
        private bool IsOneSampleDamageBackedProjectileReplay3DAliveAtTime(
            string projectileId,
            ProjectileTrack track,
            float t)
        {
            if (!IsOneSampleDamageBackedProjectileReplay3D(track))
                return false;

            ProjectileSample sample = track.samples[0];

            if (sample == null)
                return false;

            Vector3 sourceWorldPos;
            float hitT;

            if (!TryGetOneSampleProjectileReplay3DEnd(
                projectileId,
                track,
                out sourceWorldPos,
                out hitT))
            {
                return false;
            }

            float spawnT = sample.t;
            // The hit time is forced to be at least 0.05 s after spawn so the interpolation span
            // never collapses. For example, spawn 2.00 and hit 2.02 become a hit at 2.05.
            float resolvedHitT = Mathf.Max(hitT, spawnT + 0.05f);

            // The projectile stays alive from spawn through the resolved hit plus the post-hit
            // linger, so the finished trail remains visible briefly after impact.
            return t >= spawnT &&
                   t <= resolvedHitT + OneSampleProjectileReplay3DPostHitSeconds;
        }

        /// <summary>
        /// Produces a straight two-point trail from spawn toward the hit point, advanced linearly
        /// by replay time. The out list is always allocated, even when the method returns false.
        /// </summary>
        private bool TryBuildOneSampleDamageBackedProjectileReplay3DTrail(
            string projectileId,
            ProjectileTrack track,
            float t,
            out List<Vector3> points)
        {
            points = new List<Vector3>();

            if (!IsOneSampleDamageBackedProjectileReplay3D(track))
                return false;

            ProjectileSample sample = track.samples[0];

            if (sample == null)
                return false;

            Vector3 spawnWorldPos;

            // The spawn point is taken from the path resolver first. If that fails, the single
            // sample's recorded position is used as the start.
            if (!DeathVizProjectilePathResolver.TryGetProjectileSpawnWorldPosition(
                telemetry,
                projectileId,
                track,
                TryResolveKillingProjectileReplayFallbackStart3D,
                out spawnWorldPos,
                false))
            {
                spawnWorldPos = VizUtil.Vec3(sample.pos);
            }

            Vector3 hitWorldPos;
            float hitT;

            // The end point and hit time come from TryGetOneSampleProjectileReplay3DEnd. Without
            // them there is nothing to interpolate toward.
            if (!TryGetOneSampleProjectileReplay3DEnd(
                projectileId,
                track,
                out hitWorldPos,
                out hitT))
            {
                return false;
            }

            float spawnT = sample.t;
            float resolvedHitT = Mathf.Max(hitT, spawnT + 0.05f);

            // Outside [spawn, resolved hit + linger] no trail is drawn. This matches
            // IsOneSampleDamageBackedProjectileReplay3DAliveAtTime.
            if (t < spawnT)
                return false;

            if (t > resolvedHitT + OneSampleProjectileReplay3DPostHitSeconds)
                return false;

            // The fraction of the spawn-to-hit span that has elapsed. Example: spawn 2.00,
            // resolved hit 2.05, t 2.025 gives f = 0.5, the midpoint. During the post-hit linger
            // the clamp holds f at 1, so the head stays on the hit point.
            float f = Mathf.Clamp01(Mathf.InverseLerp(spawnT, resolvedHitT, t));
            Vector3 currentWorldPos = Vector3.Lerp(spawnWorldPos, hitWorldPos, f);

            // A head still within 0.05 units of spawn would form a near-zero-length line.
            // Returning false lets the caller use the general resolver for that moment.
            if (Vector3.Distance(spawnWorldPos, currentWorldPos) <= 0.05f)
                return false;

            points.Add(spawnWorldPos);
            points.Add(currentWorldPos);

            return true;
        }

        /// <summary>
        /// Resolves where and when a projectile ended, in priority order: damage event time, then
        /// resolved impact position, then the single sample itself. Starts from the sentinel hitT
        /// of -1 so "no time found" can be detected.
        /// </summary>
        private bool TryGetOneSampleProjectileReplay3DEnd(
            string projectileId,
            ProjectileTrack track,
            out Vector3 end,
            out float hitT)
        {
            end = Vector3.zero;
            hitT = -1f;

            // The hit time is taken from the first matching damage event when there is one. The
            // position is still resolved separately below.
            TelemetryEvent dmg = FindProjectileReplay3DDamageEvent(projectileId);

            if (dmg != null)
                hitT = dmg.t;

            if (DeathVizProjectilePathResolver.TryGetProjectileImpactWorldPosition(
                telemetry,
                projectileId,
                track,
                out end,
                false))
            {
                // If an impact position exists but no damage event gave a time, the later of
                // last-seen and first-seen time stands in as the hit time.
                if (hitT < 0f && track != null)
                    hitT = Mathf.Max(track.last_seen_t, track.first_seen_t);

                // An impact position is only accepted with a non-negative hit time. A negative
                // time returns false rather than trying the sample fallback below.
                return hitT >= 0f;
            }

            // Last resort for single-sample tracks: the end is the sample's own position, and the
            // hit time is the sample time plus the post-hit linger.
            if (track != null &&
                track.samples != null &&
                track.samples.Count == 1 &&
                track.samples[0] != null)
            {
                end = VizUtil.Vec3(track.samples[0].pos);
                hitT = track.samples[0].t + OneSampleProjectileReplay3DPostHitSeconds;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first event in list order that is a damage_taken event whose inflictor id
        /// equals this projectile id and that is tied to a projectile. Returns null if none
        /// matches.
        /// </summary>
        private TelemetryEvent FindProjectileReplay3DDamageEvent(string projectileId)
        {
            if (telemetry == null ||
                telemetry.events == null ||
                string.IsNullOrWhiteSpace(projectileId))
            {
                return null;
            }

            for (int i = 0; i < telemetry.events.Count; i++)
            {
                TelemetryEvent ev = telemetry.events[i];

                if (ev == null ||
                    ev.type != "damage_taken")
                {
                    continue;
                }

                // The C# string == operator compares ordinally and case-sensitively, the same as
                // the ordinal comparison used in IsProjectileLinkedToKillingBlow3D.
                if (ev.inflictor_id != projectileId)
                    continue;

                // An event counts as projectile damage when either the inflictor had a projectile
                // controller or the hit kind is "projectile", matched case-insensitively.
                bool projectileLinked =
                    ev.inflictor_has_projectile_controller ||
                    string.Equals(ev.hit_kind, "projectile", System.StringComparison.OrdinalIgnoreCase);

                if (!projectileLinked)
                    continue;

                return ev;
            }

            return null;
        }

        private bool TryResolveKillingProjectileReplayFallbackStart3D(out Vector3 pos)
        {
            pos = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Killing projectiles always use the shared lethal colour. Every other projectile uses the
        /// policy colour for its track.
        /// </summary>
        private Color GetProjectileReplay3DColor(string projectileId, ProjectileTrack track)
        {
            return IsKillingProjectileReplay3D(projectileId, track)
                ? DeathViz3DStyle.LethalAttackColor
                : DeathVizProjectileVisualPolicy.GetActiveColor(track, telemetry);
        }

        /// <summary>
        /// The track's own killing flag is checked first. Otherwise the event log is scanned for a
        /// killing blow dealt by this projectile.
        /// </summary>
        private bool IsKillingProjectileReplay3D(string projectileId, ProjectileTrack track)
        {
            if (track != null && track.is_killing_projectile)
                return true;

            return IsProjectileLinkedToKillingBlow3D(projectileId);
        }

        /// <summary>
        /// Scans every damage_taken event flagged as a killing blow and projectile-linked. Returns
        /// true on the first one whose inflictor id matches ordinally.
        /// </summary>
        private bool IsProjectileLinkedToKillingBlow3D(string projectileId)
        {
            if (telemetry == null ||
                telemetry.events == null ||
                string.IsNullOrWhiteSpace(projectileId))
            {
                return false;
            }

            for (int i = 0; i < telemetry.events.Count; i++)
            {
                TelemetryEvent ev = telemetry.events[i];

                if (ev == null || ev.type != "damage_taken")
                    continue;

                if (!ev.is_killing_blow)
                    continue;

                bool projectileLinked =
                    ev.inflictor_has_projectile_controller ||
                    string.Equals(ev.hit_kind, "projectile", StringComparison.OrdinalIgnoreCase);

                if (!projectileLinked)
                    continue;

                if (string.Equals(ev.inflictor_id, projectileId, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the timeline cursor to a 0..1 fraction of the replay window. Example: window 10 s
        /// to 14 s with the cursor at 12 s gives 0.5.
        /// </summary>
        private float GetReplay3DCursorNormalizedTime()
        {
            // An unready timeline, or a window shorter than 0.001 s, would give no meaningful
            // fraction. The cursor is then treated as at the end, so colours show their
            // end-of-window shade.
            if (replayTimeline == null ||
                !replayTimeline.IsReady ||
                Mathf.Abs(replayTimeline.DeathTime - replayTimeline.WindowStartTime) < 0.001f)
            {
                return 1f;
            }

            // The clamp keeps a cursor before the window start or after the death time pinned to 0
            // or 1.
            return Mathf.Clamp01(Mathf.InverseLerp(
                replayTimeline.WindowStartTime,
                replayTimeline.DeathTime,
                replayTimeline.CursorTime));
        }

        private Color GetPlayerReplay3DStartColor()
        {
            return DeathVizVisualConfig.PlayerReplayStartColor(
                DeathViz3DStyle.ActivePlayerTimeStartColor);
        }

        private Color GetPlayerReplay3DEndColor()
        {
            return DeathVizVisualConfig.PlayerReplayEndColor(
                DeathViz3DStyle.ActivePlayerTimeEndColor);
        }

        /// <summary>
        /// Blends the configured player start and end colours by the clamped fraction. A fraction
        /// of 0.5 gives the colour halfway between them.
        /// </summary>
        private Color GetPlayerReplay3DTimeColor(float normalizedTime)
        {
            return Color.Lerp(
                GetPlayerReplay3DStartColor(),
                GetPlayerReplay3DEndColor(),
                Mathf.Clamp01(normalizedTime));
        }

        private Color GetKillerReplay3DStartColor()
        {
            return DeathVizVisualConfig.KillerReplayStartColor(
                DeathViz3DStyle.ActiveKillerTimeStartColor);
        }

        private Color GetKillerReplay3DEndColor()
        {
            return DeathVizVisualConfig.KillerReplayEndColor(
                DeathViz3DStyle.ActiveKillerTimeEndColor);
        }

        private Color GetKillerReplay3DTimeColor(float normalizedTime)
        {
            return Color.Lerp(
                GetKillerReplay3DStartColor(),
                GetKillerReplay3DEndColor(),
                Mathf.Clamp01(normalizedTime));
        }

        /// <summary>
        /// The trail gradient runs from the fixed start colour to the colour for the current cursor
        /// time, so the newest end of the trail and the marker share the same shade.
        /// </summary>
        private void ApplyPlayerReplay3DColor()
        {
            float normalizedTime = GetReplay3DCursorNormalizedTime();

            ApplyReplay3DLineGradient(
                playerActiveTrail3D,
                GetPlayerReplay3DStartColor(),
                GetPlayerReplay3DTimeColor(normalizedTime));

            ApplyReplay3DObjectColor(
                playerActiveMarker3D,
                GetPlayerReplay3DTimeColor(normalizedTime));
        }

        /// <summary>
        /// Killer counterpart of ApplyPlayerReplay3DColor, using the killer palette for the trail
        /// gradient and the marker.
        /// </summary>
        private void ApplyKillerReplay3DColor()
        {
            float normalizedTime = GetReplay3DCursorNormalizedTime();

            ApplyReplay3DLineGradient(
                killerActiveTrail3D,
                GetKillerReplay3DStartColor(),
                GetKillerReplay3DTimeColor(normalizedTime));

            ApplyReplay3DObjectColor(
                killerActiveMarker3D,
                GetKillerReplay3DTimeColor(normalizedTime));
        }

        /// <summary>
        /// Resolves the projectile colour and stores it on the state. The hover targets read
        /// state.color, so this must run before they are collected for the colour to be current.
        /// </summary>
        private void ApplyProjectileReplay3DColor(ProjectileReplay3DState state)
        {
            if (state == null || state.track == null)
                return;

            Color c = GetProjectileReplay3DColor(state.id, state.track);
            state.color = c;

            ApplyReplay3DLineColor(state.activeTrail, c);
            // The cone takes the same RGB as the trail but is forced to full opacity, so it stays
            // solid even when the trail colour is translucent.
            ApplyReplay3DObjectColor(state.cone, new Color(c.r, c.g, c.b, 1f));
        }

        /// <summary>
        /// Adds end-of-path text labels for the player, killer, attacker and saw-only trails whose
        /// layer is switched on. Each label is added only if its trail is currently drawn.
        /// </summary>
        private void CollectActiveReplay3DPathLabels(
            List<DeathVizReplayHoverTarget> labels)
        {
            if (labels == null || replayTimeline == null || !replayTimeline.IsReady)
                return;

            float normalizedTime = GetReplay3DCursorNormalizedTime();

            if (layerControls.ShowPlayerPath)
            {
                string playerLabel = DeathVizLabelFormatter.FormatPlayerLabel(telemetry);

                AddActiveReplay3DPathEndpointLabel(
                    labels,
                    "PlayerPath",
                    playerActiveTrail3D,
                    playerLabel,
                    GetPlayerReplay3DTimeColor(normalizedTime));
            }

            if (layerControls.ShowKillerPath)
            {
                // Missing death or killer data yields empty id and type strings, and the
                // formatters receive those empty strings.
                string killerId = telemetry != null &&
                                  telemetry.death != null &&
                                  telemetry.death.killer != null
                    ? telemetry.death.killer.id
                    : "";

                string killerType = telemetry != null &&
                                    telemetry.death != null &&
                                    telemetry.death.killer != null
                    ? telemetry.death.killer.type
                    : "";

                // The nearby-enemy snapshot for the killer id lets the status-aware label reflect
                // the killer's recorded state. It is passed to the label builder as returned.
                EnemySnapshot killerSnapshot = FindNearbyEnemySnapshot(killerId);

                string killerLabel =
                    DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);

                string status = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(
                    killerSnapshot,
                    killerLabel);

                AddActiveReplay3DPathEndpointLabel(
                    labels,
                    "KillerPath",
                    killerActiveTrail3D,
                    status,
                    GetKillerReplay3DTimeColor(normalizedTime));
            }

            // Attacker and saw-only enemy trails go through the same collector, each gated by its
            // own layer toggle.
            CollectActiveEnemyReplay3DPathLabels(
                labels,
                attackerReplayStates,
                layerControls.ShouldShowAttackerReplayPaths);

            CollectActiveEnemyReplay3DPathLabels(
                labels,
                sawOnlyReplayStates,
                layerControls.ShouldShowSawOnlyReplayPaths);
        }

        /// <summary>
        /// Adds one label for a path, anchored 0.75 units above the trail's last point. It is
        /// skipped for a missing or inactive line, a line with fewer than two points, or blank
        /// text.
        /// </summary>
        private void AddActiveReplay3DPathEndpointLabel(
            List<DeathVizReplayHoverTarget> labels,
            string layerKey,
            LineRenderer line,
            string text,
            Color color)
        {
            if (labels == null || line == null || line.gameObject == null || !line.gameObject.activeInHierarchy || line.positionCount < 2 || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            labels.Add(new DeathVizReplayHoverTarget
            {
                layerKey = layerKey,
                text = text,
                worldPos = line.GetPosition(line.positionCount - 1) + (Vector3.up * 0.75f),
                color = color
            });
        }

        /// <summary>
        /// For each visible enemy replay trail, builds a role label plus status text and anchors it
        /// at the trail end, in the state's own colour and layer key.
        /// </summary>
        private void CollectActiveEnemyReplay3DPathLabels(
            List<DeathVizReplayHoverTarget> labels,
            List<EnemyReplay3DState> states,
            bool visible)
        {
            if (labels == null || states == null || !visible)
                return;

            for (int i = 0; i < states.Count; i++)
            {
                EnemyReplay3DState state = states[i];

                if (state == null ||
                    state.activeTrail == null ||
                    state.activeTrail.gameObject == null ||
                    !state.activeTrail.gameObject.activeInHierarchy ||
                    state.activeTrail.positionCount < 2)
                {
                    continue;
                }

                // Only the exact layer key "attacker_replay_paths" is labelled ATTACKER. Any other
                // key, including empty, is labelled SAW ONLY.
                string layerLabel = state.layerKey == "attacker_replay_paths"
                    ? "ATTACKER"
                    : "SAW ONLY";

                string baseLabel = DeathVizLabelFormatter.FormatEnemyRoleLabel(
                    layerLabel,
                    state.snapshot,
                    registryService,
                    true);

                string statusLabel = DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(
                    state.snapshot,
                    baseLabel);

                AddActiveReplay3DPathEndpointLabel(
                    labels,
                    state.layerKey,
                    state.activeTrail,
                    statusLabel,
                    state.color);
            }
        }

        /// <summary>
        /// Collects hover targets in a fixed order: player, then killer, then projectiles. The
        /// targets list keeps that order.
        /// </summary>
        private void CollectActiveReplay3DHoverTargets(
            List<DeathVizReplayHoverTarget> targets)
        {
            if (targets == null)
                return;

            AddPlayerReplay3DHoverTargets(targets);
            AddKillerReplay3DHoverTargets(targets);
            AddProjectileReplay3DHoverTargets(targets);
        }

        /// <summary>
        /// Adds one hover target covering the whole drawn player trail. Its anchor is the trail's
        /// newest point, and it carries the line points for path hit-testing.
        /// </summary>
        private void AddPlayerReplay3DHoverTargets(
            List<DeathVizReplayHoverTarget> targets)
        {
            if (targets == null ||
                playerActiveTrail3D == null ||
                playerActiveTrail3D.gameObject == null ||
                !playerActiveTrail3D.gameObject.activeInHierarchy ||
                playerActiveTrail3D.positionCount < 2)
            {
                return;
            }

            Texture2D playerIcon =
                DeathVizRuntimeEnemyIconResolver.ResolvePlayer(telemetry);

            string playerReplayTooltip =
                "PLAYER REPLAY TRAIL\n" + DeathVizLabelFormatter.FormatPlayerLabel(telemetry);

            float cursorHealth;

            // The generic tooltip is replaced by one that includes the player's health when the
            // timeline can report it at the cursor.
            if (replayTimeline.TryGetPlayerHealthAtCursor(out cursorHealth))
            {
                playerReplayTooltip = DeathVizLabelFormatter.FormatPlayerReplayTrailTooltip(
                    telemetry,
                    cursorHealth);
            }

            targets.Add(new DeathVizReplayHoverTarget
            {
                layerKey = "PlayerPath",
                text = playerReplayTooltip,
                worldPos = playerActiveTrail3D.GetPosition(
                    playerActiveTrail3D.positionCount - 1),
                color = GetPlayerReplay3DTimeColor(GetReplay3DCursorNormalizedTime()),
                sourceObject = playerActiveTrail3D.gameObject,
                sourceLine = playerActiveTrail3D,
                pathPoints = DeathVizTooltipGeometry.GetLinePoints(playerActiveTrail3D),
                pathRadiusPixels = DeathViz3DStyle.HoverTooltipPathRadiusPx,
                icon = playerIcon
            });
        }

        /// <summary>
        /// Adds the killer trail hover target, mirroring the player target but without health
        /// information.
        /// </summary>
        private void AddKillerReplay3DHoverTargets(
            List<DeathVizReplayHoverTarget> targets)
        {
            if (targets == null ||
                killerActiveTrail3D == null ||
                killerActiveTrail3D.gameObject == null ||
                !killerActiveTrail3D.gameObject.activeInHierarchy ||
                killerActiveTrail3D.positionCount < 2)
            {
                return;
            }

            string killerType = telemetry != null &&
                                telemetry.death != null &&
                                telemetry.death.killer != null
                ? telemetry.death.killer.type
                : "";

            string killerName =
                DeathVizLabelFormatter.FormatKillerLabel(killerType, registryService);

            // A blank formatted killer name falls back to the literal KILLER so the tooltip never
            // shows an empty second line.
            if (string.IsNullOrWhiteSpace(killerName))
                killerName = "KILLER";

            Texture2D killerIcon = DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry);

            targets.Add(new DeathVizReplayHoverTarget
            {
                layerKey = "KillerPath",
                text = "KILLER REPLAY TRAIL\n" + killerName,
                worldPos = killerActiveTrail3D.GetPosition(
                    killerActiveTrail3D.positionCount - 1),
                color = GetKillerReplay3DTimeColor(GetReplay3DCursorNormalizedTime()),
                sourceObject = killerActiveTrail3D.gameObject,
                sourceLine = killerActiveTrail3D,
                pathPoints = DeathVizTooltipGeometry.GetLinePoints(killerActiveTrail3D),
                pathRadiusPixels = DeathViz3DStyle.HoverTooltipPathRadiusPx,
                icon = killerIcon
            });
        }

        /// <summary>
        /// Each projectile state can add up to two hover targets: one point target on its cone and
        /// one path target along its trail. Each is added only while that object is active.
        /// </summary>
        private void AddProjectileReplay3DHoverTargets(
            List<DeathVizReplayHoverTarget> targets)
        {
            if (targets == null || projectileReplay3DStates == null)
                return;

            for (int i = 0; i < projectileReplay3DStates.Count; i++)
            {
                ProjectileReplay3DState state = projectileReplay3DStates[i];

                if (state == null || state.track == null)
                    continue;

                Texture2D projectileIcon =
                    DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(state.track);

                string endTooltip =
                    DeathVizProjectileTextPolicy.BuildProjectileReplayEndTooltip(
                        state.track,
                        telemetry,
                        registryService);

                string trailTooltip =
                    DeathVizProjectileTextPolicy.BuildProjectileReplayTrailTooltip(
                        state.track,
                        telemetry,
                        registryService);

                // The cone target uses a point radius around the cone position. Its text is the
                // end-of-flight tooltip, not the trail tooltip.
                if (state.cone != null && state.cone.activeInHierarchy)
                {
                    targets.Add(new DeathVizReplayHoverTarget
                    {
                        layerKey = "ProjectilePath",
                        text = endTooltip,
                        worldPos = state.cone.transform.position,
                        color = state.color,
                        sourceObject = state.cone,
                        projectileId = state.id,
                        projectileTrack = state.track,
                        radiusPixels = DeathViz3DStyle.HoverTooltipConeRadiusPx,
                        icon = projectileIcon
                    });
                }

                // The trail target needs at least two points, the same rule as the labels, so a
                // collapsed trail gets no hover area.
                if (state.activeTrail != null &&
                    state.activeTrail.gameObject != null &&
                    state.activeTrail.gameObject.activeInHierarchy &&
                    state.activeTrail.positionCount >= 2)
                {
                    targets.Add(new DeathVizReplayHoverTarget
                    {
                        layerKey = "ProjectilePath",
                        text = trailTooltip,
                        worldPos = state.activeTrail.GetPosition(
                            state.activeTrail.positionCount - 1),
                        color = state.color,
                        sourceObject = state.activeTrail.gameObject,
                        sourceLine = state.activeTrail,
                        projectileId = state.id,
                        projectileTrack = state.track,
                        pathPoints = DeathVizTooltipGeometry.GetLinePoints(state.activeTrail),
                        pathRadiusPixels = DeathViz3DStyle.HoverTooltipPathRadiusPx,
                        icon = projectileIcon
                    });
                }
            }
        }

        private void SetReplay3DLineVisible(LineRenderer line, bool visible)
        {
            if (line != null && line.gameObject != null)
                line.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Reading Renderer.material in Unity makes a per-object material instance, so this colour
        /// change affects only this object and not others sharing the material.
        /// </summary>
        private void ApplyReplay3DObjectColor(GameObject obj, Color color)
        {
            if (obj == null)
                return;

            Renderer renderer = obj.GetComponent<Renderer>();

            if (renderer != null && renderer.material != null)
                renderer.material.color = color;
        }

        private void ApplyReplay3DLineColor(LineRenderer line, Color color)
        {
            if (line == null)
                return;

            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>
        /// Replaces the line's whole gradient with a two-stop one, overriding any earlier per-end
        /// colours set by ApplyReplay3DLineColor.
        /// </summary>
        private void ApplyReplay3DLineGradient(LineRenderer line, Color startColor, Color endColor)
        {
            if (line == null)
                return;

            line.colorGradient = DeathViz3DStyle.CreateGradient(startColor, endColor);
        }

        /// <summary>
        /// Per-attack replay visuals, one entry per replayed attack event.
        /// </summary>
        private readonly List<AttackReplay3DState> attackReplay3DStates = new List<AttackReplay3DState>();

        /// <summary>
        /// Holds the event and every visual a replayed attack creates. Markers, dots, ground cones
        /// and the blast sphere each keep a base scale beside them so a pulse can be sized relative
        /// to its starting size.
        /// </summary>
        private sealed class AttackReplay3DState
        {
            public int index;
            public TelemetryEvent evt;
            public DeathVizDotReplayGroup dotGroup;
            public string hitKind = "unknown";

            public UnityEngine.LineRenderer pulseLine;
            public UnityEngine.GameObject pulseMarker;

            public readonly List<UnityEngine.GameObject> pulseDotMarkers = new List<UnityEngine.GameObject>();
            public readonly List<Vector3> pulseDotMarkerBaseScales = new List<Vector3>();

            public UnityEngine.GameObject pulseBlastSphere;

            public readonly List<UnityEngine.GameObject> pulseGroundCones = new List<UnityEngine.GameObject>();
            public readonly List<Vector3> pulseGroundConeBaseScales = new List<Vector3>();

            public readonly List<UnityEngine.LineRenderer> pulseShapeLines = new List<UnityEngine.LineRenderer>();

            public UnityEngine.Vector3 markerBaseScale = UnityEngine.Vector3.one;
            public UnityEngine.Vector3 blastSphereBaseScale = UnityEngine.Vector3.one;

            public UnityEngine.Color color = UnityEngine.Color.white;
        }

        private readonly List<LayeredLabel> labels = new List<LayeredLabel>();
        private readonly List<HoverTooltipItem> hoverTooltips = new List<HoverTooltipItem>();
        private readonly List<DeathVizReplayHoverTarget> replayHoverTargets =
            new List<DeathVizReplayHoverTarget>();
        private readonly DeathVizSummary deathSummary = new DeathVizSummary();
        private readonly Dictionary<string, GameObject> layerRoots = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, LineGeometryRenderer> layerGeometry = new Dictionary<string, LineGeometryRenderer>();
        private readonly DeathVizLayerControls layerControls = new DeathVizLayerControls();
        /// <summary>
        /// The timeline is created with the renderer and never reassigned, which is why several
        /// methods above read it without a null check on the field.
        /// </summary>
        private readonly ReplayTimelineController replayTimeline = new ReplayTimelineController();
        private readonly List<ProjectileVizObject> projectileVizObjects = new List<ProjectileVizObject>();
        private readonly List<GameObject> enemyRoleBaseMarkers = new List<GameObject>();
        private readonly List<EnemyReplay3DState> attackerReplayStates = new List<EnemyReplay3DState>();
        private readonly List<EnemyReplay3DState> sawOnlyReplayStates = new List<EnemyReplay3DState>();
        /// <summary>
        /// Starts as NaN because NaN never compares equal to any float, so the first cursor time
        /// checked against it always differs.
        /// </summary>
        private float lastEnemyReplayCursorT = float.NaN;
        private bool lastAppliedOverlayDepthTest = false;
        /// <summary>
        /// Full-length context paths, kept separate from the time-trimmed active trails drawn for
        /// the replay.
        /// </summary>
        private List<Vector3> playerContextFullPath3D = new List<Vector3>();
        private List<Vector3> killerContextFullPath3D = new List<Vector3>();
        private readonly List<EnemyContextPath3DState> enemyContextPathStates =
            new List<EnemyContextPath3DState>();
        private readonly List<TmpScreenLabelEntry> tmpScreenLabels = new List<TmpScreenLabelEntry>();
        /// <summary>
        /// A text label with its layer, world anchor and colour. Projectile labels also carry the
        /// projectile id and track, and the slot index defaults to 0.
        /// </summary>
        private class LayeredLabel
        {
            public string layerKey;
            public string text;
            public Vector3 worldPos;
            public Color color;
            public int stableSlotIndex;
            public string projectileId;
            public ProjectileTrack projectileTrack;

            public LayeredLabel(
                string layerKey,
                string text,
                Vector3 worldPos,
                Color color,
                string projectileId = null,
                ProjectileTrack projectileTrack = null,
                int stableSlotIndex = 0)
            {
                this.layerKey = layerKey;
                this.text = text;
                this.worldPos = worldPos;
                this.color = color;
                this.stableSlotIndex = stableSlotIndex;
                this.projectileId = projectileId;
                this.projectileTrack = projectileTrack;
            }
        }

        private class ProjectileVizObject
        {
            public string id;
            public ProjectileTrack track;

            public UnityEngine.GameObject spawnObject;
            public UnityEngine.GameObject pathObject;
            public UnityEngine.GameObject hitObject;
        }
        /// <summary>
        /// Per-enemy replay state. It holds the trail, marker, colour and snapshot read by
        /// CollectActiveEnemyReplay3DPathLabels, and its layer key chooses the ATTACKER or SAW ONLY
        /// label.
        /// </summary>
        private class EnemyReplay3DState
        {
            public string enemyId = "";
            public string layerKey = "";
            public EnemySnapshot snapshot;
            public LineGeometryRenderer geometry;
            public LineRenderer activeTrail;
            public GameObject activeMarker;
            public Color color;
            public string replayTitle = "";
        }

        /// <summary>
        /// A context line for one enemy together with the full point list it was built from.
        /// </summary>
        private class EnemyContextPath3DState
        {
            public LineRenderer line;
            public string enemyId = "";
            public string layerKey = "";
            public List<Vector3> fullPoints = new List<Vector3>();
        }

        /// <summary>
        /// A hover target with two hit shapes: a point radius in pixels around worldPos, and an
        /// optional path made of points with its own pixel radius.
        /// </summary>
        private class HoverTooltipItem
        {
            public string layerKey;
            public string text;
            public Vector3 worldPos;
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
            public HoverTooltipItem(
                string layerKey,
                string text,
                Vector3 worldPos,
                Color color,
                GameObject sourceObject = null,
                string projectileId = null,
                ProjectileTrack projectileTrack = null,
                float radiusPixels = 0f,
                LineRenderer sourceLine = null,
                List<Vector3> pathPoints = null,
                float pathRadiusPixels = 0f,
                Texture2D icon = null,
                float worldRadius = 0f)
            {
                this.layerKey = layerKey;
                this.text = text;
                this.worldPos = worldPos;
                this.color = color;
                this.sourceObject = sourceObject;
                this.sourceLine = sourceLine;
                this.projectileId = projectileId;
                this.projectileTrack = projectileTrack;
                // Zero or negative pixel radii fall back to the style defaults, and a negative
                // world radius is clamped to 0, so every item ends up with a usable hit area.
                this.radiusPixels = radiusPixels > 0f ? radiusPixels : DeathViz3DStyle.HoverTooltipMarkerRadiusPx;
                this.worldRadius = Mathf.Max(0f, worldRadius);
                this.pathPoints = pathPoints;
                this.pathRadiusPixels = pathRadiusPixels > 0f ? pathRadiusPixels : DeathViz3DStyle.HoverTooltipPathRadiusPx;
                this.icon = icon;
            }
        }

        private sealed class TmpScreenLabelEntry
        {
            public GameObject root;
            public RectTransform rect;
            public TextMeshProUGUI text;
        }

        /// <summary>
        /// Per-projectile replay state. id and track drive the colour and tooltips, activeTrail and
        /// cone are the drawn objects, and color caches the last colour applied by
        /// ApplyProjectileReplay3DColor.
        /// </summary>
        private sealed class ProjectileReplay3DState
        {
            public string id = "";
            public ProjectileTrack track;
            public LineRenderer activeTrail;
            public GameObject marker;
            public GameObject cone;
            public Color color;
            public float width;
        }

        private readonly List<ProjectileReplay3DState> projectileReplay3DStates = new List<ProjectileReplay3DState>();
    }
