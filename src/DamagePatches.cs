/*
 * Hooks the game's damage path to feed the local player's telemetry. DamageEventIdentity attaches
 * an id to each DamageInfo through a weak table, so the event built during a hit and any later
 * lookup for that DamageInfo share one canonical id. The TakeDamage patch opens an identity
 * capture and snapshots health, shield and barrier before the call. It closes the capture
 * afterwards, even when the call throws, and registers the hit with the plugin only if that total
 * actually dropped. The bullet patch reroutes the game's bullet hit callback through a wrapper
 * that marks the DamageInfo so the classifier can see a bullet hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RoR2;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

public static class DamageEventIdentity
{
    /// <summary>
    /// Per-DamageInfo state: the capture currently open, plus the id kept after captures close.
    /// </summary>
    private sealed class Slot
    {
        public Capture active;
        public string completedId = "";
    }

    private sealed class Capture : IDisposable
    {
        private readonly Slot slot;
        private readonly Capture previous;
        public readonly string id;
        private bool disposed;

        public Capture(Slot slot)
        {
            this.slot = slot;
            // A nested Begin for the same DamageInfo stacks on the open capture and reuses its id;
            // Dispose later restores it.
            previous = slot.active;
            // A DamageInfo keeps its id across TakeDamage calls, so a hit arriving twice matches
            // the event it already produced.
            id = previous != null ? previous.id : string.IsNullOrEmpty(slot.completedId) ? Guid.NewGuid().ToString("N") : slot.completedId;
            slot.active = this;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Repeated Dispose does nothing. Storing the id lets a later Begin or GetOrCreateId
            // for this DamageInfo return the same value.
            slot.completedId = id;
            slot.active = previous;
        }
    }

    /// <summary>
    /// Weak keys let an entry disappear once its DamageInfo is collected, so stored ids do not keep
    /// damage objects alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DamageInfo, Slot> slots = new ConditionalWeakTable<DamageInfo, Slot>();

    public static IDisposable Begin(DamageInfo damageInfo)
    {
        // A null DamageInfo yields no capture, which is why callers dispose with a null check.
        if (damageInfo == null) return null;
        var slot = slots.GetValue(damageInfo, _ => new Slot());
        return new Capture(slot);
    }

    public static string GetOrCreateId(DamageInfo damageInfo)
    {
        // Order of lookup is the open capture's id, then the stored id, and otherwise a new id
        // that is stored. A null DamageInfo gets a fresh, unstored id on every call.
        if (damageInfo == null) return Guid.NewGuid().ToString("N");
        var slot = slots.GetValue(damageInfo, _ => new Slot());
        if (slot.active != null) return slot.active.id;
        if (string.IsNullOrEmpty(slot.completedId)) slot.completedId = Guid.NewGuid().ToString("N");
        return slot.completedId;
    }

    public static TelemetryEvent FindRecordedEvent(RunTelemetry telemetry, DamageInfo damageInfo)
    {
        var events = telemetry?.events;
        if (events == null || damageInfo == null) return null;
        string id = GetOrCreateId(damageInfo);
        // Searches newest first, so the latest event carrying this id is the one returned.
        for (int i = events.Count - 1; i >= 0; i--)
        {
            var evt = events[i];
            if (evt != null && evt.type == "damage_taken" && evt.canonical_event_id == id)
            {
                return evt;
            }
        }
        return null;
    }
}

[HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
public static class DamagePatches
{
    private struct PlayerSurvivabilitySnapshot
    {
        public bool isLocalPlayer;
        public float total;
        public IDisposable damageCapture;
    }

    /// <summary>
    /// Only hits on the local player's current body are tracked; for any other body __state stays
    /// default, so the postfix returns early.
    /// </summary>
    private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out PlayerSurvivabilitySnapshot __state)
    {
        __state = default(PlayerSurvivabilitySnapshot);

        if (__instance == null || __instance.body == null) return;

        var localUser = LocalUserManager.GetFirstLocalUser();
        var playerBody = localUser != null ? localUser.cachedBody : null;
        if (playerBody == null || __instance.body != playerBody) return;

        __state.isLocalPlayer = true;
        __state.damageCapture = DamageEventIdentity.Begin(damageInfo);
        __state.total = GetCurrentSurvivability(__instance);
    }

    /// <summary>
    /// Harmony runs this after TakeDamage even when it throws, so the capture always stores its id
    /// and restores the slot.
    /// </summary>
    private static void Finalizer(PlayerSurvivabilitySnapshot __state) { __state.damageCapture?.Dispose(); }

    private static void Postfix(HealthComponent __instance, DamageInfo damageInfo, PlayerSurvivabilitySnapshot __state)
    {
        if (Plugin.Instance == null || __instance == null) return;
        if (!__state.isLocalPlayer || damageInfo == null || damageInfo.damage <= 0f) return;

        var totalAfter = GetCurrentSurvivability(__instance);
        // For example, 120 before and 95 after gives 25, while a fully absorbed hit leaves a delta
        // of at most 0.001 and is not registered.
        var totalDelta = __state.total - totalAfter;
        if (totalDelta <= 0.001f) return;

        CharacterBody attacker = null;
        // Only a CharacterBody directly on the attacker object is taken here; the event builder
        // resolves masters and projectile owners when this is null.
        if (damageInfo.attacker != null)
        {
            attacker = damageInfo.attacker.GetComponent<CharacterBody>();
        }

        Plugin.Instance.RegisterDamage(attacker, damageInfo);
    }

        private static float GetCurrentSurvivability(HealthComponent healthComponent)
    {
        if (healthComponent == null) return 0f;

        // Each pool is clamped at zero, so a hit that drives health negative counts only the
        // health that was actually there.
        return Mathf.Max(0f, healthComponent.health) + Mathf.Max(0f, healthComponent.shield) + Mathf.Max(0f, healthComponent.barrier);
    }
}

[HarmonyPatch(typeof(BulletAttack), nameof(BulletAttack.DefaultHitCallbackImplementation))]
public static class BulletDamageEvidence
{
    /// <summary>
    /// Per thread, this holds the DamageInfo whose bullet hit is being applied right now, or null
    /// otherwise.
    /// </summary>
    [ThreadStatic]
    private static DamageInfo currentDamage;

    public static bool Matches(DamageInfo damageInfo)
    {
        // The match is by reference and excludes DoT hits, even while the marker is set.
        return damageInfo != null && damageInfo.dotIndex == DotController.DotIndex.None && ReferenceEquals(currentDamage, damageInfo);
    }

    private static bool Prepare()
    {
        // Harmony skips this patch when Prepare returns false.
        bool ready = AccessTools.Method(typeof(BulletAttack), nameof(BulletAttack.DefaultHitCallbackImplementation)) != null;
        if (!ready) Debug.LogError("[DeathViz] Bullet hit capture unavailable: game method missing.");
        return ready;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), new[] { typeof(DamageInfo) });
        MethodInfo capture = AccessTools.Method(typeof(BulletDamageEvidence), nameof(TakeBulletDamage));
        int replacements = 0;

        foreach (var instruction in instructions)
        {
            if (instruction.Calls(takeDamage))
            {
                // The copy keeps the original instruction's labels and blocks. A static call fits
                // because the instance call leaves the HealthComponent and then the DamageInfo on
                // the stack, matching TakeBulletDamage's two parameters.
                var replacement = new CodeInstruction(instruction);
                replacement.opcode = OpCodes.Call;
                replacement.operand = capture;
                yield return replacement;
                replacements++;
                continue;
            }

            yield return instruction;
        }

        if (replacements == 0)
        {
            Debug.LogError("[DeathViz] Bullet hit capture unavailable: TakeDamage call missing.");
        }
        else
        {
            Debug.Log("[DeathViz] Bullet hit capture installed.");
        }
    }

    private static void TakeBulletDamage(HealthComponent victim, DamageInfo damageInfo)
    {
        // Saves the previous marker and restores it in finally, so nested bullet hits and
        // exceptions leave the outer value in place.
        var outer = currentDamage;
        currentDamage = damageInfo;
        try
        {
            victim.TakeDamage(damageInfo);
        }
        finally
        {
            currentDamage = outer;
        }
    }
}
