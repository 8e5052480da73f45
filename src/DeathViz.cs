/*
 * Records a rolling window of the local player's samples, hostile enemy tracks, projectiles and
 * damage taken during a run, and writes it to disk when the player dies or a new stage begins.
 * Update drives the time-based side: every frame it advances the timers, then at each sample
 * interval it either samples the live body or handles the body's disappearance as a death or a
 * stage change. Damage, damage-over-time and deaths arrive through RegisterDamage and the game's
 * global events, each building on the same TelemetrySession through the wrapper properties. Once a
 * death is saved, deathSaved stops all recording until HandleStageTransition clears it for the
 * next body.
 */
using System;
using System.Collections.Generic;
using BepInEx; // Required for the plugin
using HarmonyLib; // Required for patching
using RoR2; // Required for game events
using RoR2.Projectile; // Required for projectile tracking
using UnityEngine; // Required for Time
using DeathViz;
using DeathViz.Tracking;

[System.Serializable]
public class KillerInfo
{
    public string id = "";
    public string type = "";
}

/// <summary>
/// One possible cause of death; PruneExpiredEnemyTracksForDeath keeps the track of any candidate
/// whose attacker_id is set and whose t lies inside the replay window.
/// </summary>
[System.Serializable]
public class DeathCandidate
{
    public float t;
    public float damage;

    public string attacker_id = "";
    public string attacker_type = "";
    public string hit_kind = "unknown";

    /// <summary>
    /// A negative default tells an unset distance apart from a real one, which is never below zero.
    /// </summary>
    public float distance_to_player = -1f;

    public string body_state = "";
    public string weapon_state = "";
    public string aim_state = "";
    public string state_summary = "";

    public bool is_killing_blow = false;

    public bool authoritative = false;
    public bool synthetic = false;
    public string source = "";
    public string evidence_role = "";
    public string canonical_event_id = "";
}

/// <summary>
/// Snapshot of one enemy at death time; PruneExpiredEnemyTracksForDeath keeps the track of every
/// entry in dead_enemies_in_replay_window with a non-empty id, whatever its timing.
/// </summary>
[System.Serializable]
public class EnemySnapshot
{
    public bool did_damage;
    public bool is_killer;

    public float damage_total;
    public float last_hit_t;
    public float distance_to_player;

    public int hit_count;
    public float time_since_last_hit;

    public string id = "";
    public string type = "";
    public int team_index = -1;
    /// <summary>
    /// World position as x, y, z, in the same order the player samples use.
    /// </summary>
    public float[] pos = new float[3];

    public bool ever_saw_player = false;
    public float first_saw_t = -1f;
    public float last_saw_t = -1f;
    public float saw_duration = 0f;
    public bool saw_but_did_not_attack = false;
    public bool attacked_player = false;

    /// <summary>
    /// The -1 defaults mark readings that were never filled in, so they can be told apart from a
    /// real zero.
    /// </summary>
    public float hp = -1f;
    public float shield = -1f;
    public float barrier = -1f;
    public float combined_health = -1f;
    public float full_combined_health = -1f;
    public float health_fraction = -1f;

    public bool is_alive = false;
    public bool is_dead = false;

    public string body_state = "";
    public string weapon_state = "";
    public string aim_state = "";
    public string state_summary = "";
}

[System.Serializable]
public class RunTelemetrySave
{
    public string run_id = "";
    public int stage = 0;
    public string level_name = "";
    public PlayerSample[] player_samples = new PlayerSample[0];
    public TelemetryEvent[] events = new TelemetryEvent[0];
    public DeathSnapshot death = null;
}

/// <summary>
/// The GUID given here is also used as the Harmony id when patches are applied in Awake.
/// </summary>
[BepInPlugin("com.user1.deathviz", "DeathViz", "1.3.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake so code outside this instance can reach the plugin, for example to call
    /// RegisterDamage.
    /// </summary>
    public static Plugin Instance;

    /// <summary>
    /// These wrappers forward to the session, so per-run state lives in TelemetrySession rather
    /// than in the plugin, and session.Reset() covers it in one call.
    /// </summary>
    private RunTelemetry telemetry { get => session.Telemetry; }
    private CachedPlayerState lastKnownPlayerState { get => session.LastKnownPlayerState; }
    private PendingLethalContext pendingLethalContext { get => session.PendingLethalContext; }
    private HostileContextCache hostileContextCache { get => session.HostileContextCache; }

    private readonly TelemetrySession session = new TelemetrySession();
    private readonly DamageClassifier damageClassifier = new DamageClassifier();
    private readonly DamageEventBuilder damageEventBuilder = new DamageEventBuilder();
    private readonly DotAttributionTracker dotAttributionTracker = new DotAttributionTracker();
    private readonly SourceLessDamageAttributionTracker sourceLessDamageTracker = new SourceLessDamageAttributionTracker();
    private readonly ProjectileTracker projectileTracker = new ProjectileTracker();
    private readonly PerceptionTracker perceptionTracker = new PerceptionTracker();
    private readonly DeathSnapshotBuilder deathSnapshotBuilder = new DeathSnapshotBuilder();
    private readonly TelemetryWriter telemetryWriter = new TelemetryWriter();
    private readonly RegistryService registryService = new RegistryService();
    private readonly DeathVizController deathVizController = new DeathVizController();

    /// <summary>
    /// Set when the body vanishes without signs of death; the next body that appears turns it into
    /// a stage transition.
    /// </summary>
    private bool stageTransitionPending = false;

    /// <summary>
    /// runTimer stamps every sample and event with seconds since the last reset; timer only counts
    /// toward the next sample.
    /// </summary>
    private float runTimer { get => session.RunTimer; set => session.RunTimer = value; }
    private float timer { get => session.SampleTimer; set => session.SampleTimer = value; }
    private float lastHealth { get => session.LastHealth; set => session.LastHealth = value; }
    private bool hadBody { get => session.HadBody; set => session.HadBody = value; }
    private bool deathSaved { get => session.DeathSaved; set => session.DeathSaved = value; }
    private string lastDamageFingerprint { get => session.LastDamageFingerprint; set => session.LastDamageFingerprint = value; }
    private float lastDamageLoggedAt { get => session.LastDamageLoggedAt; set => session.LastDamageLoggedAt = value; }
    private int lastDamageEventIndex { get => session.LastDamageEventIndex; set => session.LastDamageEventIndex = value; }

    private static float SampleInterval => TelemetryConstants.SampleInterval;
    private static float SlidingWindowSeconds => TelemetryConstants.SlidingWindowSeconds;
    private static float DuplicateDamageWindow => TelemetryConstants.DuplicateDamageWindow;

    /// <summary>
    /// Binds config, applies every Harmony patch in the assembly, starts a fresh session, then
    /// loads the registry and the UI assets from the plugin's folder.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Logger.LogInfo("DeathViz loaded! BUILD_ATTRIBUTION_PIPELINE_03");
        DeathVizVisualConfig.Bind(Config);

        new Harmony("com.user1.deathviz").PatchAll();

        ResetTelemetry();
        registryService.LoadAndImportExisting(Logger);
        UIAssets.Load(base.Info.Location, Logger);
    }

    /// <summary>
    /// Subscriptions are paired with OnDisable so a disabled plugin stops getting run, death and
    /// damage-over-time callbacks.
    /// </summary>
    void OnEnable()
    {
        Run.onRunStartGlobal += OnRunStart;
        GlobalEventManager.onDeathProcServer += OnCharacterDeathGlobal;
        DotController.onDotInflictedServerGlobal += OnDotInflictedServerGlobal;
    }

    void OnDisable()
    {
        Run.onRunStartGlobal -= OnRunStart;
        GlobalEventManager.onDeathProcServer -= OnCharacterDeathGlobal;
        DotController.onDotInflictedServerGlobal -= OnDotInflictedServerGlobal;

        deathVizController.ForceExit(Logger);
    }

    private void OnRunStart(Run run)
    {
        ResetTelemetry();
    }

    /// <summary>
    /// Clears the session and every tracker so no state from a previous run leaks into the new run
    /// id; BlastEvidenceCache is static, so it needs its own Clear.
    /// </summary>
    private void ResetTelemetry()
    {
        deathVizController.ForceExit(Logger);
        deathVizController.Reset();
        session.Reset();
        stageTransitionPending = false;
        perceptionTracker.Reset();
        dotAttributionTracker.Reset();
        sourceLessDamageTracker.Reset();
        BlastEvidenceCache.Clear();
        Logger.LogInfo($"Telemetry session reset. New Run ID: {telemetry.run_id}");
    }

    /// <summary>
    /// The controller and projectile discovery run every frame; everything after the interval check
    /// runs only once per SampleInterval.
    /// </summary>
    void Update()
    {
        runTimer += Time.deltaTime;
        timer += Time.deltaTime;

        deathVizController.Update(telemetry, deathSaved, registryService, Logger);

        if (!deathSaved)
        {
            projectileTracker.DiscoverActiveProjectiles(telemetry, runTimer);
        }

        if (timer < SampleInterval)
            return;

        // Resetting to zero instead of subtracting the interval drops any leftover time, so
        // samples can drift slightly later than the interval.
        timer = 0f;

        if (!TryGetCurrentBody(out CharacterBody body, out string fallbackReason))
        {
            if (hadBody && !deathSaved)
            {
                // Either the last polled health was zero or below, or a lethal hit was captured
                // within FallbackCandidateWindow; without either, a vanished body is read as a
                // scene change.
                bool looksLikeDeath = lastHealth <= 0f || pendingLethalContext.IsRecent(runTimer, TelemetryConstants.FallbackCandidateWindow);

                if (looksLikeDeath)
                {
                    // Saves from the buffered data because no authoritative death event arrived
                    // for this body.
                    SaveDeathSnapshotFallback(fallbackReason);
                }
                else
                {
                    stageTransitionPending = true;
                    hadBody = false;
                }
            }
            else if (hadBody)
            {
                // After a saved death the vanished body is the dead one; the next body (a respawn
                // on the next stage or a revive) starts a new stage, which clears the flag.
                stageTransitionPending = true;
                hadBody = false;
            }
            return;
        }

        // Handled before sampling so the first sample of the new stage lands in freshly cleared
        // buffers.
        if (stageTransitionPending)
        {
            HandleStageTransition(body);
            stageTransitionPending = false;
        }

        hadBody = true;

        // After a death is saved, sampling stops until a new body starts the next stage, so the
        // dead body is not counted as a second death.
        if (deathSaved)
            return;

        // Health is polled before sampling so a drop to zero can trigger the fallback save.
        UpdatePlayerHealthState(body);
        SampleFrame(body);
        CleanupSlidingWindow();
    }

    void OnGUI()
    {
        deathVizController.OnGUI();
    }

    /// <summary>
    /// Only the first local user is considered; fallbackReason records whether the user or the body
    /// was missing for the fallback log.
    /// </summary>
    private bool TryGetCurrentBody(out CharacterBody body, out string fallbackReason)
    {
        body = null;
        fallbackReason = "body_missing";

        if (LocalUserManager.readOnlyLocalUsersList.Count == 0)
        {
            fallbackReason = "local_user_missing";
            return false;
        }

        LocalUser localUser = LocalUserManager.readOnlyLocalUsersList[0];
        body = localUser.cachedBody;

        if (body == null)
        {
            fallbackReason = "body_missing";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Triggers the fallback only on a transition from positive to zero or below, e.g. 35 on the
    /// last poll and 0 now; a body without a health component counts as 0.
    /// </summary>
    private void UpdatePlayerHealthState(CharacterBody body)
    {
        float hp = body.healthComponent != null ? body.healthComponent.health : 0f;

        if (lastHealth > 0f && hp <= 0f && !deathSaved)
            SaveDeathSnapshotFallback("health_polled_zero");

        lastHealth = hp;
    }

    private void SampleFrame(CharacterBody body)
    {
        SamplePlayer(body);
        SampleEnemies(body);
        SampleProjectiles(body);
    }

    private void SamplePlayer(CharacterBody body)
    {
        // The survivor token and name are resolved once per session and reused for later samples.
        if (string.IsNullOrEmpty(telemetry.player_survivor_token))
        {
            string token = body.baseNameToken ?? "Unknown";
            telemetry.player_survivor_token = token;

            string translated = Language.GetString(token);
            // Falls back to the raw token when the lookup is blank or just echoes the token back
            // untranslated.
            telemetry.player_survivor_name = (!string.IsNullOrWhiteSpace(translated) && translated != token) ? translated : token;
        }

        PlayerSample sample = new PlayerSample();
        sample.t = runTimer;
        sample.pos[0] = body.corePosition.x;
        sample.pos[1] = body.corePosition.y;
        sample.pos[2] = body.corePosition.z;
        sample.hp = body.healthComponent != null ? body.healthComponent.health : 0f;
        sample.shield = body.healthComponent != null ? body.healthComponent.shield : 0f;
        sample.ms = body.moveSpeed;
        sample.@as = body.attackSpeed;
        sample.crit = body.crit;

        telemetry.player_samples.Add(sample);
        // Keeps the latest position and health in the session, which is what the fallback death
        // path is given.
        lastKnownPlayerState.Capture(sample.t, sample.pos[0], sample.pos[1], sample.pos[2], sample.hp, sample.shield);
    }

    /// <summary>
    /// Each hostile body is sampled by the perception tracker first; its newest track entry then
    /// feeds the context cache and the enemy registry.
    /// </summary>
    private void SampleEnemies(CharacterBody body)
    {
        var instances = CharacterBody.readOnlyInstancesList;
        for (int i = 0; i < instances.Count; i++)
        {
            CharacterBody enemy = instances[i];
            if (!DeathVizEnemyPolicy.IsHostileBody(enemy))
                continue;

            perceptionTracker.RegisterEnemySample(telemetry, enemy, body, runTimer);

            // The GameObject instance id is the key into telemetry.enemy_tracks.
            string enemyId = enemy.gameObject.GetInstanceID().ToString();
            // The cache and registry are updated only when the perception tracker holds at least
            // one sample for this enemy.
            if (telemetry.enemy_tracks.TryGetValue(enemyId, out List<EnemySample> track) && track.Count > 0)
            {
                EnemySample last = track[^1];
                hostileContextCache.UpdateFromPerception(
                    enemyId,
                    enemy.baseNameToken ?? "Unknown",
                    enemy.corePosition.x,
                    enemy.corePosition.y,
                    enemy.corePosition.z,
                    last.distance_to_player,
                    last.has_line_of_sight,
                    last.saw_player,
                    last.body_state,
                    last.weapon_state,
                    last.aim_state,
                    last.state_summary,
                    runTimer);

                registryService.UpsertEnemyObservation(
                    enemy.baseNameToken ?? "Unknown",
                    last.body_state,
                    last.weapon_state,
                    last.aim_state,
                    last.state_summary,
                    telemetry.run_id,
                    telemetry.stage);
            }
        }
    }

    private void SampleProjectiles(CharacterBody body)
    {
        projectileTracker.TrackActiveProjectiles(telemetry, body, runTimer);
    }

    private void OnDotInflictedServerGlobal(DotController dotController, ref InflictDotInfo dotInfo)
    {
        RegisterDotApplication(dotInfo);
    }

    /// <summary>
    /// Ignored after a death is saved; the first local user's body is passed as the victim.
    /// </summary>
    private void RegisterDotApplication(InflictDotInfo dotInfo)
    {
        if (deathSaved)
            return;

        CharacterBody victimBody = RoR2.LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if (victimBody == null)
            return;

        dotAttributionTracker.RegisterApplication(dotInfo, victimBody, runTimer, registryService, session.PreDamageLedger);
    }

    /// <summary>
    /// Builds one damage_taken event and runs it through the attribution steps in order, each
    /// refining the same event, before it is stored and offered to the attack registry.
    /// </summary>
    public void RegisterDamage(CharacterBody attacker, DamageInfo damageInfo)
    {
        if (deathSaved || damageInfo == null || damageInfo.rejected)
            return;

        CharacterBody currentPlayerBody = RoR2.LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if (currentPlayerBody == null)
            return;

        // A damage info that already produced an event is skipped, so the same hit is never
        // recorded twice.
        if (DamageEventIdentity.FindRecordedEvent(telemetry, damageInfo) != null)
            return;

        TelemetryEvent e = damageEventBuilder.BuildDamageEvent(attacker, damageInfo, currentPlayerBody, runTimer, damageClassifier);

        projectileTracker.TryApplyOwnerEvidence(telemetry, e);

        registryService.ApplyAttackClassificationOverride(e);

        dotAttributionTracker.ApplyToDamageEvent(e, damageInfo, currentPlayerBody, runTimer, session.PreDamageLedger);

        sourceLessDamageTracker.ApplyToDamageEvent(e, damageInfo, currentPlayerBody, runTimer, hostileContextCache);

        dotAttributionTracker.ObserveDamageEvent(e, currentPlayerBody, runTimer, registryService, session.PreDamageLedger);

        DeathVizHitPolicy.ApplyRuntimeSemanticNormalization(e);

        damageEventBuilder.ApplyPersistentAreaEvidence(e, damageInfo.inflictor);

        // Reads the player's combined health at the time of the call; zero or below marks the hit
        // as lethal, and the captured context lets Update read a later body loss as a death.
        float healthAfterHit = currentPlayerBody.healthComponent != null ? currentPlayerBody.healthComponent.combinedHealth : 0f;
        if (healthAfterHit <= 0f)
        {
            e.is_killing_blow = true;
            float hp = currentPlayerBody.healthComponent != null ? currentPlayerBody.healthComponent.health : 0f;
            float shield = currentPlayerBody.healthComponent != null ? currentPlayerBody.healthComponent.shield : 0f;
            pendingLethalContext.Capture(e, runTimer, hp, shield);
        }

        hostileContextCache.UpdateFromDamage(e, runTimer);

        if (!string.IsNullOrEmpty(e.inflictor_id) && e.inflictor_has_projectile_controller)
        {
            projectileTracker.MarkProjectileAsImportant(telemetry, e, runTimer);
        }

        telemetry.events.Add(e);

        // Events with no attacker, no inflictor, no environmental source and an "unresolved"
        // method (any letter case) stay in telemetry but are not added to the registry.
        bool shouldCreateAttackRegistryCandidate =
            e.has_attacker ||
            e.has_inflictor ||
            e.is_environmental ||
            !string.Equals(e.attribution_method, "unresolved", StringComparison.OrdinalIgnoreCase);

        if (shouldCreateAttackRegistryCandidate)
        {
            registryService.UpsertAttackObservation(e, telemetry.run_id, telemetry.stage);
        }
    }

    /// <summary>
    /// Every death is passed to the perception tracker before the victim check, so monster deaths
    /// are recorded too.
    /// </summary>
    private void OnCharacterDeathGlobal(DamageReport damageReport)
    {
        if (deathSaved || damageReport == null)
            return;

        perceptionTracker.RegisterMonsterDeath(damageReport, runTimer);

        if (!IsLocalPlayerVictim(damageReport))
            return;

        SaveDeathSnapshotAuthoritative(damageReport);
    }

    /// <summary>
    /// Matches by body first, then by master, which catches a report whose victim body is not the
    /// cached body but belongs to the local user's master.
    /// </summary>
    private bool IsLocalPlayerVictim(DamageReport damageReport)
    {
        if (damageReport.victimBody == null) return false;
        if (LocalUserManager.readOnlyLocalUsersList.Count == 0) return false;

        LocalUser localUser = LocalUserManager.readOnlyLocalUsersList[0];

        if (localUser.cachedBody != null && damageReport.victimBody == localUser.cachedBody)
            return true;

        if (localUser.userProfile != null && localUser.cachedMaster != null &&
            damageReport.victimBody.master != null &&
            damageReport.victimBody.master == localUser.cachedMaster)
            return true;

        return false;
    }

    private void SaveDeathSnapshotAuthoritative(DamageReport damageReport)
    {
        if (deathSaved) return;
        // Set before any work so a later fallback from Update or a second death callback cannot
        // save again.
        deathSaved = true;

        Logger.LogInfo("SaveDeathSnapshotAuthoritative started");

        TelemetryEvent finalEvent = deathSnapshotBuilder.SaveDeathSnapshotAuthoritative(
            telemetry,
            damageReport,
            runTimer,
            damageClassifier,
            damageEventBuilder,
            registryService,
            dotAttributionTracker,
            session.PreDamageLedger,
            projectileTracker,
            sourceLessDamageTracker,
            hostileContextCache);

        if (finalEvent != null && finalEvent.inflictor_has_projectile_controller)
        {
            projectileTracker.MarkProjectileAsImportant(telemetry, finalEvent, runTimer);
        }

        // Only synthetic final events are added to the attack registry here.
        if (finalEvent != null && finalEvent.synthetic)
        {
            registryService.UpsertAttackObservation(finalEvent, telemetry.run_id, telemetry.stage);
        }

        // The killing projectile is marked by its instance id even when no final event was
        // returned.
        if (damageReport.damageInfo != null && damageReport.damageInfo.inflictor != null)
        {
            GameObject inflictor = damageReport.damageInfo.inflictor;
            ProjectileController pc = inflictor.GetComponent<ProjectileController>();
            if (pc != null)
            {
                string pId = inflictor.GetInstanceID().ToString();
                projectileTracker.MarkProjectileAsImportant(telemetry, pId, true, runTimer);
            }
        }

        // Nearby enemies, their recent damage and projectile evidence are finalized before the
        // write so they are part of the saved file.
        perceptionTracker.PopulateNearbyEnemies(telemetry);
        perceptionTracker.AggregateRecentDamageToNearbyEnemies(telemetry, SlidingWindowSeconds);
        ProjectileEvidenceFinalizer.FinalizeForDeath(telemetry, Logger);

        WriteTelemetryToDisk();
        pendingLethalContext.Reset();
    }

    /// <summary>
    /// Same closing steps as the authoritative path, but the snapshot is built from session data
    /// because there is no damage report.
    /// </summary>
    private void SaveDeathSnapshotFallback(string reason)
    {
        if (deathSaved) return;
        deathSaved = true;

        Logger.LogInfo($"SaveDeathSnapshotFallback started. reason={reason}");

        deathSnapshotBuilder.SaveDeathSnapshotFallback(
            telemetry,
            session,
            runTimer);

        perceptionTracker.PopulateNearbyEnemies(telemetry);
        perceptionTracker.AggregateRecentDamageToNearbyEnemies(telemetry, SlidingWindowSeconds);
        ProjectileEvidenceFinalizer.FinalizeForDeath(telemetry, Logger);

        WriteTelemetryToDisk();
        pendingLethalContext.Reset();
    }

    /// <summary>
    /// Starts a new stage: bumps the stage number, logs a stage_transition event, clears per-stage
    /// buffers and trackers, resumes sampling and writes the result.
    /// </summary>
    private void HandleStageTransition(CharacterBody newBody)
    {
        telemetry.stage++;
        TelemetryEvent transitionEvent = new TelemetryEvent
        {
            t = runTimer,
            type = "stage_transition",
            value = telemetry.stage,
            victim_pos = new float[3] { newBody.corePosition.x, newBody.corePosition.y, newBody.corePosition.z }
        };

        // The events list itself is kept; stage_transition events are exempt from sliding-window
        // cleanup, so they remain across stages.
        telemetry.events.Add(transitionEvent);

        telemetry.player_samples.Clear();
        telemetry.enemy_tracks.Clear();
        telemetry.projectile_tracks.Clear();
        telemetry.death = null;

        pendingLethalContext.Reset();
        hostileContextCache.Reset();
        session.PreDamageLedger.Reset();
        dotAttributionTracker.Reset();
        sourceLessDamageTracker.Reset();
        perceptionTracker.Reset();
        BlastEvidenceCache.Clear();
        lastKnownPlayerState.Reset();

        // Empty, -999 and -1 mark that no damage has been logged yet on this stage.
        lastDamageFingerprint = "";
        lastDamageLoggedAt = -999f;
        lastDamageEventIndex = -1;

        // A body without a health component leaves -1, which Update's death check treats like zero
        // health.
        lastHealth = newBody.healthComponent != null ? newBody.healthComponent.health : -1f;
        deathSaved = false;

        WriteTelemetryToDisk();
    }

    /// <summary>
    /// Drops data older than the window; with runTimer 100 and a 10-second window, samples and
    /// events before t = 90 are removed.
    /// </summary>
    private void CleanupSlidingWindow()
    {
        float cutoff = runTimer - SlidingWindowSeconds;

        telemetry.player_samples.RemoveAll(s => s.t < cutoff);
        telemetry.events.RemoveAll(e => e.t < cutoff && e.type != "stage_transition");

        projectileTracker.CleanupProjectileTracks(telemetry, runTimer);
        hostileContextCache.Cleanup(runTimer, SlidingWindowSeconds);
    }

    /// <summary>
    /// Fills scene_name from the base scene name, then the cached name, then "Unknown"; level_name
    /// prefers the translated name token, falling back the same way.
    /// </summary>
    private void CaptureCurrentSceneMetadata()
    {
        SceneDef sceneDef = SceneCatalog.GetSceneDefForCurrentScene();

        if (sceneDef == null)
        {
            // Without a scene definition, names already captured are kept and only blank ones
            // become "Unknown".
            if (string.IsNullOrWhiteSpace(telemetry.level_name))
                telemetry.level_name = "Unknown";

            if (string.IsNullOrWhiteSpace(telemetry.scene_name))
                telemetry.scene_name = "Unknown";

            return;
        }

        string sceneName = sceneDef.baseSceneName;

        if (string.IsNullOrWhiteSpace(sceneName))
            sceneName = sceneDef.cachedName;

        telemetry.scene_name = string.IsNullOrWhiteSpace(sceneName)
            ? "Unknown"
            : sceneName;

        string levelName = "";

        if (!string.IsNullOrWhiteSpace(sceneDef.nameToken))
            levelName = Language.GetString(sceneDef.nameToken);

        // A blank lookup or one that returns the token itself means there is no translation.
        if (string.IsNullOrWhiteSpace(levelName) || levelName == sceneDef.nameToken)
        {
            levelName = sceneDef.baseSceneName;
        }

        if (string.IsNullOrWhiteSpace(levelName))
            levelName = sceneDef.cachedName;

        telemetry.level_name = string.IsNullOrWhiteSpace(levelName)
            ? "Unknown"
            : levelName;
    }

    /// <summary>
    /// Drops enemy tracks unrelated to the death: a track survives if it has a sample between
    /// death.t minus the window and death.t, or if its id belongs to the killer, a damaging
    /// attacker or candidate in that window, or a dead enemy.
    /// </summary>
    private void PruneExpiredEnemyTracksForDeath()
    {
        DeathSnapshot death = telemetry.death;
        // Does nothing when no death is recorded, as after a stage transition clears it.
        if (death == null || telemetry.enemy_tracks.Count == 0)
            return;

        float deathTime = death.t;
        float cutoff = deathTime - SlidingWindowSeconds;

        HashSet<string> keepIds = new HashSet<string>();

        if (death.killer != null && !string.IsNullOrEmpty(death.killer.id))
            keepIds.Add(death.killer.id);

        foreach (TelemetryEvent evt in telemetry.events)
        {
            if (evt == null) continue;
            if (evt.type != "damage_taken") continue;
            if (evt.t < cutoff || evt.t > deathTime) continue;
            if (string.IsNullOrEmpty(evt.attacker_id)) continue;

            keepIds.Add(evt.attacker_id);
        }

        foreach (DeathCandidate candidate in death.candidates)
        {
            if (candidate == null) continue;
            if (candidate.t < cutoff || candidate.t > deathTime) continue;
            if (string.IsNullOrEmpty(candidate.attacker_id)) continue;

            keepIds.Add(candidate.attacker_id);
        }

        foreach (EnemySnapshot dead in death.dead_enemies_in_replay_window)
        {
            if (dead == null) continue;
            if (!string.IsNullOrEmpty(dead.id))
                keepIds.Add(dead.id);
        }

        // Ids are collected first and removed after the loop, because removing from a dictionary
        // while enumerating it throws.
        List<string> removeIds = new List<string>();

        foreach (KeyValuePair<string, List<EnemySample>> kv in telemetry.enemy_tracks)
        {
            List<EnemySample> samples = kv.Value;
            // Empty or null tracks are removed even when their id is in the keep set.
            if (samples == null || samples.Count == 0)
            {
                removeIds.Add(kv.Key);
                continue;
            }

            bool hasSampleInReplayWindow = false;

            foreach (EnemySample sample in samples)
            {
                if (sample == null) continue;
                if (sample.t < cutoff || sample.t > deathTime) continue;

                hasSampleInReplayWindow = true;
                break;
            }

            if (!hasSampleInReplayWindow && !keepIds.Contains(kv.Key))
            {
                removeIds.Add(kv.Key);
            }
        }

        foreach (string id in removeIds)
        {
            telemetry.enemy_tracks.Remove(id);
        }
    }
    /// <summary>
    /// Scene names and pruning are applied before the write so the file reflects them; the registry
    /// is saved after every telemetry write.
    /// </summary>
    private void WriteTelemetryToDisk()
    {
        CaptureCurrentSceneMetadata();
        PruneExpiredEnemyTracksForDeath();
        telemetryWriter.WriteToDisk(telemetry, Logger);
        registryService.Save(Logger);
    }
}
