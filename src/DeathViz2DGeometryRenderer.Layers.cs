/*
 * Builds and maintains a 2D overlay of a player's death: it stores the telemetry, timeline and
 * registry references, creates one child GameObject per named layer under a "DeathViz2D_Geometry"
 * root, draws the static categories, then creates replay objects that follow the timeline cursor.
 * Update and the layer-control GUI refresh the active replay and switch layer roots on or off from
 * layerControls. A change to the overlay depth-test setting forces a full rebuild, and
 * pendingInitialLayerSettings carries the current layer settings through the Clear inside Build.
 * Attack-replay helpers choose widths, radii, marker scales and positions from the normalized hit
 * kind and register hover tooltips on whichever replay pieces are active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class DeathViz2DGeometryRenderer
{
    /// <summary>
    /// Registers a hover tooltip on every active visual piece of each attack replay: the pulse
    /// marker, each DoT pulse marker, the aux markers for ground and persistent-area hits, the
    /// pulse line and the pulse ring. All pieces of one state share one text, colour and icon.
    /// Nothing is registered while attack replay is switched off, and a state whose label comes out
    /// blank gets no tooltip at all.
    /// </summary>
    private void RegisterAttackReplay2DHoverTargets() {
		if (!layerControls.ShowAttackEventReplay) return;
		for (int i = 0; i < attackReplayStates.Count; i++) {
			AttackReplay2DState state=attackReplayStates[i];
			if (state==null||state.evt==null) continue;
			// When the timeline is missing or not ready, the event's own time stands in for the
			// cursor, so labels and the display event still resolve.
			float cursor=timeline!=null&&timeline.IsReady?timeline.CursorTime:state.evt.t;
			TelemetryEvent display=GetAttackReplay2DDisplayEvent(state,cursor);
			// A DoT group gets a label computed at the cursor time. Any other hit gets a label
			// built from the single event and its hit kind.
			string label=state.dotGroup!=null?DeathVizLabelFormatter.FormatDotReplayLabel(state.dotGroup,cursor,registryService,registryMatch):DeathVizLabelFormatter.FormatHitLabel(state.evt,state.hitKind,registryService,registryMatch);
			if (string.IsNullOrWhiteSpace(label)) continue;
			string tooltipText="ATTACK REPLAY\n"+label;
			// The logical kind decides the role line and the aux markers. The rendered kind
			// decides the scale reference radius, so the two can differ for the same state.
			string logicalHit=DeathVizHitPolicy.NormalizeHitKind(state.hitKind);
			string renderedHit=GetRenderedHitKind2D(state.hitKind);
			// Only these seven kinds get the attacker-role line. Environment and unknown hits, for
			// example, show the label alone.
			if (logicalHit=="melee"||logicalHit=="beam_or_cone"||logicalHit=="hitscan"||logicalHit=="aoe_ground"||logicalHit=="persistent_area"||logicalHit=="aoe_blast"||logicalHit=="dot") {
				string attackRole=DeathVizLabelFormatter.FormatAttackReplayRoleLabel(display,telemetry,registryService);
				if (!string.IsNullOrWhiteSpace(attackRole)) tooltipText+="\n"+attackRole;
			}
			Texture2D tooltipIcon=DeathVizRuntimeEnemyIconResolver.ResolveFromEvent(display);
			if (state.pulseMarker!=null&&state.pulseMarker.activeInHierarchy) {
				// A non-zero reference radius is passed only when the rendered kind is aoe_blast
				// or persistent_area. Every other kind passes 0.
				float scaleReferenceRadius=renderedHit=="aoe_blast"||renderedHit=="persistent_area"?GetAttackReplay2DObjectWorldRadius(state.pulseMarker):0f;
				RegisterHoverTooltip2D("AttackEventReplay",tooltipText,state.pulseMarker.transform.position,state.color,state.pulseMarker,null,null,null,0f,null,0f,tooltipIcon,scaleReferenceRadius);
			}
			if (state.pulseDotMarkers!=null) {
				for (int j=0;j<state.pulseDotMarkers.Count;j++) {
					GameObject marker=state.pulseDotMarkers[j];
					if (marker==null||!marker.activeInHierarchy) continue;
					RegisterHoverTooltip2D("AttackEventReplay",tooltipText,marker.transform.position,state.color,marker,null,null,null,0f,null,0f,tooltipIcon,0f);
				}
			}
			// Aux markers get tooltips only for aoe_ground and persistent_area logical kinds. They
			// also pass 20f in a parameter slot that the other registrations set to 0.
			if ((logicalHit=="aoe_ground"||logicalHit=="persistent_area")&&state.pulseAuxMarkers!=null) {
				for (int j=0;j<state.pulseAuxMarkers.Count;j++) {
					GameObject marker=state.pulseAuxMarkers[j];
					if (marker==null||!marker.activeInHierarchy) continue;
					RegisterHoverTooltip2D("AttackEventReplay",tooltipText,marker.transform.position,state.color,marker,null,null,null,20f,null,0f,tooltipIcon,0f);
				}
			}
			// A line needs at least two points. Its tooltip is anchored at the last point and also
			// gets the full point list and path radius, so hovering anywhere along the line can
			// match.
			if (state.pulseLine!=null&&state.pulseLine.gameObject.activeInHierarchy&&state.pulseLine.positionCount>=2) RegisterHoverTooltip2D("AttackEventReplay",tooltipText,state.pulseLine.GetPosition(state.pulseLine.positionCount-1),state.color,state.pulseLine.gameObject,state.pulseLine,null,null,0f,GetLinePoints2D(state.pulseLine),DeathViz3DStyle.HoverTooltipPathRadiusPx,tooltipIcon,0f);
			// A ring's tooltip is anchored at its first point, with its point list passed as a
			// path in the same way as the line.
			if (state.pulseRing!=null&&state.pulseRing.gameObject.activeInHierarchy&&state.pulseRing.positionCount>=2) RegisterHoverTooltip2D("AttackEventReplay",tooltipText,state.pulseRing.GetPosition(0),state.color,state.pulseRing.gameObject,state.pulseRing,null,null,0f,GetLinePoints2D(state.pulseRing),DeathViz3DStyle.HoverTooltipPathRadiusPx,tooltipIcon,0f);
		}
	}
    /// <summary>
    /// Prefers the event's own victim position and falls back to the death record's player
    /// position. It returns false with pos set to Vector3.zero when neither exists.
    /// </summary>
    private bool TryGetAttackReplay2DVictimPosition(TelemetryEvent e, out Vector3 pos) {
		pos = Vector3.zero;
		if (e!=null&&HasUsableAttackReplay2DVec3(e.victim_pos,e.has_victim_position)) {
			pos=VizUtil.Vec3(e.victim_pos);
			return true;
		}
		// The fallback checks only that three components exist, not that the position is non-zero.
		// A death position of (0,0,0) is therefore accepted, while the same event value without
		// its flag is not.
		if (telemetry!=null&&telemetry.death!=null&&HasValidAttackReplay2DVec3(telemetry.death.player_pos)) {
			pos=VizUtil.Vec3(telemetry.death.player_pos);
			return true;
		}
		return false;
	}

	/// <summary>
	/// The attacker's tracked position at or before the event time comes first, and the event's
	/// recorded attacker position is used only when that lookup fails or there is no attacker_id.
	/// </summary>
	private bool TryGetAttackReplay2DAttackerPosition(TelemetryEvent e, out Vector3 pos) {
		pos = Vector3.zero;
		if (e==null) return false;

		if (!string.IsNullOrEmpty(e.attacker_id)&&TryGetEnemyPositionAtOrBefore(e.attacker_id,e.t,out pos)) return true;
		if (HasUsableAttackReplay2DVec3(e.attacker_pos,e.has_attacker_position)) {
			pos=VizUtil.Vec3(e.attacker_pos);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Attack lines from the attacker are drawn only for melee, beam_or_cone, hitscan and
	/// persistent_area. aoe_ground, aoe_blast, dot and the rest get none.
	/// </summary>
	private bool AttackReplay2DUsesAttackerLine(string hitKind) {
		switch(DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "melee":
			case "beam_or_cone":
			case "hitscan":
			case "persistent_area":
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// A ground ring is used only for aoe_ground and persistent_area, the same two kinds that get
	/// aux-marker tooltips above.
	/// </summary>
	private bool AttackReplay2DUsesRing(string hitKind) {
		switch (DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "aoe_ground":
			case "persistent_area":   return true;
			default: return false;
		}
	}

	/// <summary>
	/// Melee gets a fixed width whether or not it was the killing blow. Beam and hitscan widen to
	/// 0.0924 only on a killing blow, and every other kind uses the default hit-line width.
	/// </summary>
	private float GetAttackReplay2DLineWidth(string hitKind,bool killingBlow) {
		switch (DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "melee": return 0.077f;
			case "beam_or_cone":
			case "hitscan": return killingBlow?0.0924f:DeathViz2DStyle.HitLineWidth;
			default: return DeathViz2DStyle.HitLineWidth;
		}
	}

	/// <summary>
	/// A killing blow overrides the kind, so every killing hit gets the same marker scale.
	/// </summary>
	private float GetAttackReplay2DMarkerScale(string hitKind,bool killingBlow) {
		if (killingBlow)   return DeathViz2DStyle.KillingHitMarkerScale;
		switch (DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "melee":       return DeathViz2DStyle.MeleeHitMarkerScale;
			case "beam_or_cone":
			case "hitscan":     return DeathViz2DStyle.BeamConeHitMarkerScale;
			case "aoe_ground":
			case "persistent_area":
			case "aoe_blast":   return DeathViz2DStyle.AoeHitMarkerScale;
			case "dot":         return DeathViz2DStyle.DotHitMarkerScale;
			case "environment": return DeathViz2DStyle.EnvironmentHitMarkerScale;
			default:            return DeathViz2DStyle.GenericHitMarkerScale;
		}
	}

	/// <summary>
	/// Uses the blast origin only when it is flagged and has three components, and projects it into
	/// overlay space. The fallback is returned unprojected, so callers must pass a position that is
	/// already projected.
	/// </summary>
	private Vector3 GetAttackReplay2DBlastCenter(TelemetryEvent e,Vector3 fallbackMarkerPos) {
		if (e!=null&&e.has_blast_origin&&HasValidVec3(e.blast_origin)) return Project(VizUtil.Vec3(e.blast_origin));
		return fallbackMarkerPos;
	}

	/// <summary>
	/// The event radius must be flagged and exceed 0.01. For example, a flagged radius of 0.005
	/// still falls back to 1.3332.
	/// </summary>
	private float GetAttackReplay2DBlastRadius(TelemetryEvent e) {
		if (e!=null&&e.has_blast_radius&&e.blast_radius>0.01f)    return e.blast_radius;
		return 1.3332f;
	}

	/// <summary>
	/// Area kinds get larger rings than beam and hitscan, and a killing blow enlarges each area
	/// ring by one step. For example, aoe_ground gives 1.6665, or 1.9998 on a killing blow.
	/// </summary>
	private float GetAttackReplay2DRingRadius(string hitKind,bool killingBlow) {
		switch (DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "beam_or_cone":
			case "hitscan":   return 0.46662f;
			case "aoe_ground":         return killingBlow?1.9998f:1.6665f;
			case "persistent_area":    return killingBlow?1.9998f:1.6665f;
			case "aoe_blast":          return killingBlow?1.6665f:1.3332f;
			default:                   return 0.46662f;
		}
	}

	/// <summary>
	/// Samples 73 points for i from 0 to 72, so the first and last points coincide and the ring
	/// closes. The circle lies flat in the XZ plane at center.y.
	/// </summary>
	private List<Vector3> BuildAttackReplay2DRingPoints(Vector3 center,float radius) {
		List<Vector3> points=new List<Vector3>(73);
		// Clamps tiny or negative radii. For example, 0.02 becomes 0.05, so the ring never
		// collapses to a point.
		radius=Mathf.Max(0.05f,radius);
		for (int i=0;i<=72;i++) {
			float a=(i/72f)*Mathf.PI*2f;
			points.Add(new Vector3(center.x+Mathf.Cos(a)*radius,center.y,center.z+Mathf.Sin(a)*radius));
		}
		return points;
	}

	/// <summary>
	/// These kinds get a flat marker. Melee, beam, hitscan, aoe_ground and dot do not.
	/// </summary>
	private bool AttackReplay2DUsesFlatMarker(string hitKind) {
		switch (DeathVizHitPolicy.NormalizeHitKind(hitKind)) {
			case "aoe_blast":
			case "persistent_area":
			case "environment":
			case "unknown":   return true;
			default:       return false;
		}
	}

	/// <summary>
	/// Direction from the projected attacker to the marker, flattened to the XZ plane and
	/// normalized. It falls back to Vector3.forward when there is no attacker position or the two
	/// are closer than 0.01 units (squared length 0.0001).
	/// </summary>
	private Vector3 GetAttackReplay2DShapeDirection(AttackReplay2DState state,Vector3 markerPos) {
		Vector3 attacker;
		if (state!=null&&TryGetAttackReplay2DAttackerPosition(state.evt,out attacker)) {
			Vector3 from=Project(attacker);
			Vector3 dir=markerPos-from;
			dir.y=0f;
			if (dir.sqrMagnitude>0.0001f) return dir.normalized;
		}
		return Vector3.forward;
	}

	/// <summary>
	/// A position counts as usable only if it has three components and is either explicitly flagged
	/// or non-zero. An unflagged (0,0,0) is treated as absent.
	/// </summary>
	private bool HasUsableAttackReplay2DVec3(float[] value,bool explicitFlag) {
		if (!HasValidAttackReplay2DVec3(value)) return false;
		Vector3 pos=VizUtil.Vec3(value);
		return explicitFlag||pos!=Vector3.zero;
	}

	/// <summary>
	/// Checks only for null and length. The component values are not inspected.
	/// </summary>
	private bool HasValidAttackReplay2DVec3(float[] value) {
		return value!=null&&value.Length>=3;
	}
    public void Build(
        GameObject parent,
        RunTelemetry telemetry,
        ReplayTimelineController timeline,
        float overlayY,
        DeathAttackRegistryMatch registryMatch=null,
        RegistryService registryService=null)
    {
        // Clear runs before the argument checks, so a call with missing data still tears down the
        // previous geometry and leaves the renderer empty.
        Clear();

        if (parent==null ||telemetry==null ||telemetry.death==null) return;

        // These fields must be set before the Draw calls and before
        // RebuildGeometryPreservingLayerSettings, which copies them back out.
        parentRoot=parent;
        projectionOverlayY=overlayY;
        this.telemetry=telemetry;
        this.timeline=timeline;
        this.registryMatch=registryMatch;
        this.registryService=registryService;

        projection=new DeathViz2DProjection(overlayY);

        root=new GameObject("DeathViz2D_Geometry");
        root.layer=DeathVizEnvironmentFilter.DeathVizOverlayLayer;

        root.transform.SetParent(parent.transform,false);

        // The controls are reset to defaults first, then overwritten once by any settings a
        // rebuild left pending. The pending copy is consumed here so a later plain Build starts
        // from defaults.
        layerControls.ResetDefaults();

        if (pendingInitialLayerSettings!=null) {
            layerControls.CopyFrom(pendingInitialLayerSettings);
            pendingInitialLayerSettings=null;
        }

        // Layer roots are created before any Draw call and before replay objects are made.
        CreateAllLayers();

        // The hit kind is resolved once and shared by the death-location and killer drawing.
        string resolvedHitKind=GetResolvedHitKind(telemetry);

        DrawPlayerStart();
        DrawPlayerDeathLocation(resolvedHitKind);
        DrawPlayerContextPath();
        DrawKillerStart();
        DrawKiller(resolvedHitKind);
        DrawKillerPath();
        DrawEnemyCategories();
        DrawEnemyStartMarkers();
        DrawEnemyMovementPaths();
        DrawProjectileCategories();
        DrawHitCategories();

        CreateActiveReplayObjects();
        // Passing true forces the first replay update right after the replay objects are created.
        UpdateActiveReplay(true);

        // Forced because the materials and children are new. lastBuiltOverlayDepthTest records
        // which depth mode the geometry was built with, and RestoreLayerSettings compares against
        // it.
        ApplyOverlayDepthTestState(force:true);
        ApplyLayerVisibility();
        lastBuiltOverlayDepthTest=layerControls.OverlayDepthTest;
    }

    /// <summary>
    /// Per-frame refresh. The non-forced replay update comes first, then visibility, which also
    /// re-applies depth state only when it has changed.
    /// </summary>
    public void Update() {
        UpdateActiveReplay(false);
        ApplyLayerVisibility();
    }

    public void OnLayerControlsGUI(bool interactive) {
        OnLayerControlsGUI(interactive,true,true);
    }

    public void OnLayerControlsGUI(bool interactive,bool showQuickControls,bool showAdvancedLayers) {
        OnLayerControlsGUI(interactive,showQuickControls,showAdvancedLayers,DeathViz3DStyle.LayerPanelY);
    }

    /// <summary>
    /// The old depth-test value is captured before the GUI can change it. A change means a full
    /// rebuild, and any other edit only forces a replay refresh and a visibility pass.
    /// </summary>
    public void OnLayerControlsGUI(bool interactive,bool showQuickControls,bool showAdvancedLayers,float panelY) {
        bool previousOverlayDepthTest=layerControls.OverlayDepthTest;

        layerControls.OnGUI(interactive,showQuickControls,showAdvancedLayers,panelY);

        if (previousOverlayDepthTest!=layerControls.OverlayDepthTest) {
            RebuildGeometryPreservingLayerSettings();
        } else {
            UpdateActiveReplay(true);
            ApplyLayerVisibility();
        }
    }

    public DeathVizLayerSettings CaptureLayerSettings() {
        return layerControls.CreateCopy();
    }

    /// <summary>
    /// Null settings are ignored. The rebuild decision compares against the depth mode the geometry
    /// was built with, not the controls' previous value.
    /// </summary>
    public void RestoreLayerSettings(DeathVizLayerSettings settings) {
        if (settings==null) return;

        bool rebuildRequired=settings.OverlayDepthTest!=lastBuiltOverlayDepthTest;
        layerControls.CopyFrom(settings);

        if (rebuildRequired) {
            RebuildGeometryPreservingLayerSettings();
        } else {
            ApplyOverlayDepthTestState(force:true);
            UpdateActiveReplay(true);
            ApplyLayerVisibility();
        }
    }

    /// <summary>
    /// Build begins with Clear, which nulls every field, so each input is copied to a local first.
    /// If parentRoot is gone, the root's current transform parent is used instead.
    /// </summary>
    private void RebuildGeometryPreservingLayerSettings() {
        GameObject parent=parentRoot;
        if (parent==null &&root!=null &&root.transform.parent!=null) parent=root.transform.parent.gameObject;

        RunTelemetry telemetrySnapshot=telemetry;
        ReplayTimelineController timelineSnapshot=timeline;
        DeathAttackRegistryMatch registryMatchSnapshot=registryMatch;
        RegistryService registryServiceSnapshot=registryService;
        float overlayYSnapshot=projectionOverlayY;

        // Unlike Build, this also requires a timeline. Without one the rebuild is skipped and the
        // current geometry stays.
        if (parent==null ||telemetrySnapshot==null ||telemetrySnapshot.death==null ||timelineSnapshot==null) return;

        // Parks a copy of the current controls so Build applies it after ResetDefaults, keeping
        // the user's layer choices across the rebuild.
        pendingInitialLayerSettings=layerControls.CreateCopy();
        Build(parent,telemetrySnapshot,timelineSnapshot,overlayYSnapshot,registryMatchSnapshot,registryServiceSnapshot);
    }

    public void SetEnemyRoleOverlaysVisible(bool visible) {
        ApplyEnemyRoleBaseMarkerVisibility();
    }

    public void Clear() {
        parentRoot=null;
        projectionOverlayY=0f;
        telemetry=null;
        timeline=null;
        projection=null;
        registryMatch=null;
        registryService=null;

        // NaN compares unequal to every float, including itself.
        lastCursorT=float.NaN;
        lastBuiltOverlayDepthTest=false;
        lastAppliedOverlayDepthTest=false;

        labels.Clear();
        activeAttackReplayLabels.Clear();
        hoverTooltips.Clear();

        layerRoots.Clear();
        projectileContextObjects.Clear();
        projectileReplayStates.Clear();
        attackReplayStates.Clear();
        attackerReplayStates.Clear();
        sawOnlyReplayStates.Clear();
        enemyRoleBaseMarkers.Clear();

        layerControls.ResetDefaults();
        playerContextPath=null;
        playerActiveTrail=null;
        playerActiveMarker=null;
        killerContextPath=null;
        killerActiveTrail=null;
        killerActiveMarker=null;

        playerContextFullPath2D.Clear();
        killerContextFullPath2D.Clear();
        enemyContextPathStates.Clear();

        // Destroying the root also destroys every layer and child object under it, which is why
        // the lists above are only cleared.
        if (root!=null) {
            UnityEngine.Object.Destroy(root);
            root=null;
        }

        // The tooltip UI references are only dropped here. Nothing in this method destroys them.
        tmp2DHoverTooltipCanvasRoot=null;
        tmp2DHoverTooltipCanvas=null;
        tmp2DHoverTooltipBackgroundRoot=null;
        tmp2DHoverTooltipBackgroundRect=null;
        tmp2DHoverTooltipBackgroundImage=null;
        tmp2DHoverTooltipLabelRoot=null;
        tmp2DHoverTooltipLabelRect=null;
        tmp2DHoverTooltipLabelText=null;
        tmp2DHoverReticleOuterRoot=null;
        tmp2DHoverReticleOuterRect=null;
        tmp2DHoverReticleOuterImage=null;
        tmp2DHoverReticleInnerRoot=null;
        tmp2DHoverReticleInnerRect=null;
        tmp2DHoverReticleInnerImage=null;

        // Both materials are destroyed and nulled. Build relies on Configure2DOverlay*Material to
        // handle them afterwards.
        if (lineMaterial!=null) {
            UnityEngine.Object.Destroy(lineMaterial);
            lineMaterial=null;
        }

        if (markerMaterial!=null) {
            UnityEngine.Object.Destroy(markerMaterial);
            markerMaterial=null;
        }
    }

    /// <summary>
    /// The first argument is the dictionary key that ApplyLayerVisibility and
    /// layerControls.IsVisible look up, so keys must match those exactly, including lower-case ones
    /// such as "killer_start". The second argument is only the GameObject name.
    /// </summary>
    private void CreateAllLayers() {
        CreateLayer("PlayerStart","Layer_PlayerStart");
        CreateLayer("PlayerPath","Layer_PlayerPath");
        CreateLayer("PlayerDeathLocation","Layer_PlayerDeathLocation");

        CreateLayer("killer_start","Layer_KillerStart");
        CreateLayer("Killer","Layer_Killer");
        CreateLayer("KillerPath","Layer_KillerPath");

        CreateLayer("Attackers","Layer_Attackers");
        CreateLayer("AttackerMovementPaths","Layer_AttackerMovementPaths");
        CreateLayer("attacker_replay_paths","Layer_AttackerReplayPaths");

        CreateLayer("SawButDidNotAttack","Layer_SawButDidNotAttack");
        CreateLayer("SawOnlyMovementPaths","Layer_SawOnlyMovementPaths");
        CreateLayer("saw_only_replay_paths","Layer_SawOnlyReplayPaths");

        CreateLayer("PassiveEnemies","Layer_PassiveEnemies");

        CreateLayer("EnemyStatusMarkers","Layer_EnemyStatusMarkers");
        CreateLayer("DeadEnemyStatusMarkers","Layer_DeadEnemyStatusMarkers");
        CreateLayer("AliveEnemyStatusMarkers","Layer_AliveEnemyStatusMarkers");

        CreateLayer("ProjectileSpawn","Layer_ProjectileSpawn");
        CreateLayer("ProjectilePath","Layer_ProjectilePath");
        CreateLayer("AttackEventReplay","Layer_AttackEventReplay");
        CreateLayer("ProjectileHits","Layer_ProjectileHits");
        CreateLayer("MeleeHits","Layer_MeleeHits");
        CreateLayer("BeamConeHits","Layer_BeamConeHits");
        CreateLayer("AoeGroundHits","Layer_AoeGroundHits");
        CreateLayer("AoeBlastHits","Layer_AoeBlastHits");
        CreateLayer("DotHits","Layer_DotHits");
        CreateLayer("EnvironmentalHits","Layer_EnvironmentalHits");
        CreateLayer("UnknownHits","Layer_UnknownHits");
    }

    /// <summary>
    /// Requires root to exist. A repeated key replaces the dictionary entry without destroying the
    /// earlier GameObject.
    /// </summary>
    private void CreateLayer(string key,string name) {
        GameObject layer=new GameObject(name);
        layer.layer=DeathVizEnvironmentFilter.DeathVizOverlayLayer;
        layer.transform.SetParent(root.transform,false);

        layerRoots[key]=layer;
    }

    /// <summary>
    /// Returns null for an unknown key instead of throwing.
    /// </summary>
    private GameObject GetLayerRoot(string key) {
        GameObject found;
        if (layerRoots.TryGetValue(key,out found)) return found;
        return null;
    }

    /// <summary>
    /// Without force, this does nothing while the setting matches the last applied one. Otherwise
    /// it reconfigures both shared materials and every renderer under the root.
    /// </summary>
    private void ApplyOverlayDepthTestState(bool force) {
        bool overlayDepthTest=layerControls.OverlayDepthTest;
        if (!force &&overlayDepthTest==lastAppliedOverlayDepthTest) return;

        Configure2DOverlayLineMaterial(lineMaterial,overlayDepthTest);
        Configure2DOverlayMarkerMaterial(markerMaterial,overlayDepthTest);
        ApplyOverlayDepthTestToChildren(root,overlayDepthTest);

        lastAppliedOverlayDepthTest=overlayDepthTest;
    }

    private static void ApplyOverlayDepthTestToChildren(GameObject rootObject,bool enabled) {
        if (rootObject==null) return;

        // Passing true includes inactive children, so hidden layers are updated too and are
        // correct when they are switched back on.
        Renderer[] renderers=rootObject.GetComponentsInChildren<Renderer>(true);
        for (int i=0;i<renderers.Length;i++) {
            Renderer renderer=renderers[i];
            if (renderer==null) continue;

            Material[] materials=renderer.sharedMaterials;
            if (materials==null) continue;

            for (int j=0;j<materials.Length;j++) {
                Configure2DOverlayMaterialDepth(materials[j],enabled);
            }

            // The material array is assigned back so the renderer picks up the changed materials.
            renderer.sharedMaterials=materials;
        }
    }

    /// <summary>
    /// Sets every layer root active or inactive. Most layers follow layerControls.IsVisible, and
    /// the listed keys use combined rules. It then refreshes merged paths, active trails, hit
    /// filters and enemy, projectile and attack replays.
    /// </summary>
    private void ApplyLayerVisibility() {
        ApplyOverlayDepthTestState(force:false);

        foreach (KeyValuePair<string,GameObject> kv in layerRoots) {
            if (kv.Value==null) continue;

            if (kv.Key=="PlayerPath") {
                // "Full context paths" overrides the individual toggles, so the path layer stays
                // on even when ShowPlayerPath is off.
                kv.Value.SetActive(layerControls.ShowFullContextPaths||layerControls.ShowPlayerPath);
            } else if (kv.Key=="KillerPath") {
                kv.Value.SetActive(layerControls.ShowFullContextPaths||layerControls.ShowKillerPath);
            } else if (kv.Key=="AttackerMovementPaths") {
                kv.Value.SetActive(layerControls.ShouldShowAttackerContextPaths);
            } else if (kv.Key=="SawOnlyMovementPaths") {
                kv.Value.SetActive(layerControls.ShouldShowSawOnlyContextPaths);
            } else if (kv.Key=="ProjectilePath") {
                kv.Value.SetActive(layerControls.ShowFullContextPaths||layerControls.ShowProjectilePath);
            } else if (kv.Key=="EnemyStatusMarkers") {
                kv.Value.SetActive(layerControls.ShowDeadEnemyMarkers||layerControls.ShowAliveEnemyMarkers);
            } else if (kv.Key=="AttackEventReplay") {
                // Attack replay also needs a ready timeline, because its pieces are positioned
                // from the cursor.
                kv.Value.SetActive(layerControls.ShowAttackEventReplay&&timeline!=null&&timeline.IsReady);
            } else if (ShouldSuppressStaticAttackHitLayer2D(kv.Key)) {
                kv.Value.SetActive(false);
            } else {
                kv.Value.SetActive(layerControls.IsVisible(kv.Key));
            }
        }

        UpdateMergedMovementContextPaths2D();

        if (playerActiveTrail!=null) playerActiveTrail.gameObject.SetActive(layerControls.ShowPlayerPath);
        // The player trail follows only the toggle, but the moving marker also needs a ready
        // timeline.
        if (playerActiveMarker!=null) playerActiveMarker.SetActive(layerControls.ShowPlayerPath&&timeline!=null&&timeline.IsReady);

        if (killerActiveTrail!=null) killerActiveTrail.gameObject.SetActive(layerControls.ShowKillerPath);
        if (killerActiveMarker!=null) killerActiveMarker.SetActive(layerControls.ShowKillerPath&&timeline!=null&&timeline.IsReady);

        ApplyHitFilterVisibility();

        bool showAttackerReplays=layerControls.ShouldShowAttackerReplayPaths&&timeline!=null&&timeline.IsReady;
        bool showSawOnlyReplays=layerControls.ShouldShowSawOnlyReplayPaths&&timeline!=null&&timeline.IsReady;
        ApplyEnemyReplayVisibility(attackerReplayStates,showAttackerReplays);
        ApplyEnemyReplayVisibility(sawOnlyReplayStates,showSawOnlyReplays);

        // A projectile trail appears only with the projectile-path toggle, a ready timeline, and a
        // track that passes the current hit filter.
        bool showProjectileReplays=layerControls.ShowProjectilePath&&timeline!=null&&timeline.IsReady;
        for (int i=0;i<projectileReplayStates.Count;i++) {
            ProjectileReplay2DState state=projectileReplayStates[i];
            if (state==null) continue;

            bool trackVisible=DeathVizProjectileFilter.ShouldShow(telemetry,state.id,state.track,layerControls.HitFilter);
            bool showTrail=showProjectileReplays&&trackVisible;

            if (state.activeTrail!=null) state.activeTrail.gameObject.SetActive(showTrail);
            if (!showTrail) {
                // Hidden trails also lose their points and triangle marker, so they reappear empty
                // until the next replay update fills them.
                if (state.activeTrail!=null) state.activeTrail.positionCount=0;
                if (state.activeTriangle!=null) state.activeTriangle.SetActive(false);
            }
        }

        bool showAttackReplay=layerControls.ShowAttackEventReplay&&timeline!=null&&timeline.IsReady;
        for (int i=0;i<attackReplayStates.Count;i++) {
            AttackReplay2DState state=attackReplayStates[i];
            if (state==null) continue;
            // Only hides. Showing attack replay pieces again is left to the replay update.
            if (!showAttackReplay) HideAttackReplay2DState(state);
        }
    }

    private void UpdateMergedMovementContextPaths2D() {
        bool showFullContext=layerControls.ShowFullContextPaths;
        ApplyMergedPlayerContextPath2D(showFullContext);
        ApplyMergedKillerContextPath2D(showFullContext);
        ApplyMergedEnemyContextPaths2D(showFullContext);
    }

    /// <summary>
    /// Three modes: with full context off the line is cleared; with full context on and no usable
    /// replay it shows the stored full path; with replay it shows a trail rebuilt from the cursor
    /// to the death time and projected into overlay space.
    /// </summary>
    private void ApplyMergedPlayerContextPath2D(bool showFullContext) {
        if (playerContextPath==null) return;

        bool useReplay=showFullContext&&layerControls.ShowPlayerPath&&timeline!=null&&timeline.IsReady;
        if (!showFullContext) {
            SetContextLine2D(playerContextPath,null);
        } else if (!useReplay) {
            SetContextLine2D(playerContextPath,playerContextFullPath2D);
        } else {
            List<Vector3> points=DeathVizReplaySampleResolver.BuildPlayerWorldTrailFromTime(telemetry,timeline.CursorTime,timeline.DeathTime,0f);
            SetContextLine2D(playerContextPath,ProjectWorldPoints(points));
        }
    }

    private void ApplyMergedKillerContextPath2D(bool showFullContext) {
        // The killer line also needs a killer with a non-empty id, since the replay trail is
        // looked up by that id.
        if (killerContextPath==null ||telemetry==null ||telemetry.death==null ||telemetry.death.killer==null) return;

        string enemyId=telemetry.death.killer.id;
        if (string.IsNullOrEmpty(enemyId)) return;

        bool useReplay=showFullContext&&layerControls.ShowKillerPath&&timeline!=null&&timeline.IsReady;
        if (!showFullContext) {
            SetContextLine2D(killerContextPath,null);
        } else if (!useReplay) {
            SetContextLine2D(killerContextPath,killerContextFullPath2D);
        } else {
            List<Vector3> points=DeathVizReplaySampleResolver.BuildEnemyWorldTrailFromTime(telemetry,enemyId,timeline.CursorTime,timeline.DeathTime,0f);
            SetContextLine2D(killerContextPath,ProjectWorldPoints(points));
        }
    }

    /// <summary>
    /// Each state's layerKey decides whether the attacker or the saw-only flags apply. Any key
    /// other than "AttackerMovementPaths" is treated as saw-only.
    /// </summary>
    private void ApplyMergedEnemyContextPaths2D(bool showFullContext) {
        for (int i=0;i<enemyContextPathStates.Count;i++) {
            EnemyContextPath2DState state=enemyContextPathStates[i];
            if (state==null ||state.line==null) continue;

            bool isAttacker=state.layerKey=="AttackerMovementPaths";
            bool contextVisible=isAttacker ?layerControls.ShouldShowAttackerContextPaths:layerControls.ShouldShowSawOnlyContextPaths;
            bool pathMode=isAttacker ?layerControls.ShouldShowAttackerReplayPaths:layerControls.ShouldShowSawOnlyReplayPaths;
            bool useReplay=contextVisible&&pathMode&&timeline!=null&&timeline.IsReady;

            if (!contextVisible) {
                SetContextLine2D(state.line,null);
            } else if (!useReplay) {
                SetContextLine2D(state.line,state.fullPoints);
            } else {
                List<Vector3> points=DeathVizReplaySampleResolver.BuildEnemyWorldTrailFromTime(telemetry,state.enemyId,timeline.CursorTime,timeline.DeathTime,0f);
                SetContextLine2D(state.line,ProjectWorldPoints(points));
            }
        }
    }

    /// <summary>
    /// A line with fewer than two points is emptied and deactivated, and its tooltip path is
    /// cleared so hovering no longer matches it.
    /// </summary>
    private void SetContextLine2D(LineRenderer line,List<Vector3> points) {
        if (line==null) return;

        if (points==null ||points.Count<2) {
            line.positionCount=0;
            if (line.gameObject!=null) line.gameObject.SetActive(false);
            UpdatePathTooltipForLine2D(line,null);
        } else {
            if (line.gameObject!=null) line.gameObject.SetActive(true);
            SetLinePositions(line,points);
            UpdatePathTooltipForLine2D(line,points);
        }
    }

    /// <summary>
    /// Tooltips are matched to the line by reference through sourceLine. Each gets its own copy of
    /// the points and is re-anchored at the last point, following the trail's current end.
    /// </summary>
    private void UpdatePathTooltipForLine2D(LineRenderer line,List<Vector3> points) {
        if (line==null) return;

        for (int i=0;i<hoverTooltips.Count;i++) {
            HoverTooltip2DItem tooltip=hoverTooltips[i];
            if (tooltip==null ||tooltip.sourceLine!=line) continue;

            if (points==null ||points.Count<2) {
                tooltip.pathPoints=null;
            } else {
                tooltip.pathPoints=new List<Vector3>(points);
                tooltip.overlayWorldPos=points[points.Count-1];
            }
        }
    }

    /// <summary>
    /// Suppression needs all three conditions: full context paths off, attack replay on and a ready
    /// timeline. If any one fails, the static hit layers follow their normal toggles.
    /// </summary>
    private bool ShouldSuppressStaticAttackHitLayer2D(string layerKey) {
        if (layerControls==null) return false;
        if (layerControls.ShowFullContextPaths) return false;
        if (!layerControls.ShowAttackEventReplay) return false;
        if (timeline==null||!timeline.IsReady) return false;
        return IsStaticNonProjectileHitLayer2D(layerKey);
    }

    /// <summary>
    /// ProjectileHits is not listed, so projectile hit markers stay visible during attack replay.
    /// </summary>
    private static bool IsStaticNonProjectileHitLayer2D(string layerKey) {
        switch (layerKey) {
            case "MeleeHits":
            case "BeamConeHits":
            case "AoeGroundHits":
            case "AoeBlastHits":
            case "DotHits":
            case "EnvironmentalHits":
            case "UnknownHits":   return true;
            default:          return false;
        }
    }

    /// <summary>
    /// A marker is shown only together with a trail of at least two points, so an enemy with no
    /// replayed movement shows neither.
    /// </summary>
    private void ApplyEnemyReplayVisibility(List<EnemyReplay2DState> states,bool visible) {
        if (states==null) return;

        for (int i=0;i<states.Count;i++) {
            EnemyReplay2DState state=states[i];
            if (state==null) continue;
            bool showTrail=visible&&state.activeTrail!=null&&state.activeTrail.positionCount>=2;
            bool showMarker=visible&&state.activeMarker!=null&&state.activeTrail!=null&&state.activeTrail.positionCount>=2;
            if (state.activeTrail!=null&&state.activeTrail.gameObject!=null) state.activeTrail.gameObject.SetActive(showTrail);
            if (state.activeMarker!=null) state.activeMarker.SetActive(showMarker);
        }
    }
}
