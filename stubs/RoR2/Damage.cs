// Stand-in for the game's damage description (namespace RoR2): DamageInfo, damage type flags, colour indices and
// damage over time (DotController). A plain stand-in written for this project's plug-in: only the members it
// calls, plus DotController.InflictDot with which the host applies a DoT the game's way.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    // Only the values the plug-in states are fixed: flags 66 (BypassArmor | BypassBlock) with colour index 9 is
    // what void fog deals, and FallDamage lies outside 66.
    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0,
        NonLethal = 1ul << 0,
        BypassArmor = 1ul << 1,
        IgniteOnHit = 1ul << 2,
        SlowOnHit = 1ul << 3,
        Stun1s = 1ul << 4,
        AOE = 1ul << 5,
        BypassBlock = 1ul << 6,
        BleedOnHit = 1ul << 7,
        FallDamage = 1ul << 8,
        PoisonOnHit = 1ul << 9,
        DoT = 1ul << 10
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;

        public DamageTypeCombo(DamageType damageType)
        {
            this.damageType = damageType;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType);
        public static implicit operator DamageType(DamageTypeCombo combo) => combo.damageType;
        public static implicit operator DamageTypeCombo(ulong flags) => new DamageTypeCombo((DamageType)flags);
        public static implicit operator ulong(DamageTypeCombo combo) => (ulong)combo.damageType;

        public static DamageTypeCombo operator &(DamageTypeCombo combo, DamageType damageType) => new DamageTypeCombo(combo.damageType & damageType);
        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType damageType) => new DamageTypeCombo(combo.damageType | damageType);

        public override string ToString() => damageType.ToString();
    }

    // Index 9 (Void) is fixed by the plug-in; the others are plain.
    public enum DamageColorIndex : byte
    {
        Default = 0,
        Poison = 1,
        Bleed = 2,
        Burn = 3,
        Heal = 4,
        Item = 5,
        WeakPoint = 6,
        Blight = 7,
        Fragile = 8,
        Void = 9,
        Count = 10
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        // Share of the attacker body's damage stat dealt per second.
        public float damageMultiplier;
        // When above zero, the whole DoT deals this much, split evenly over its ticks (damageMultiplier unused).
        public float totalDamage;
    }

    // One per victim; ticks its DoTs every 0.25 s through the victim's HealthComponent.TakeDamage.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed = 0,
            Burn,
            Helfire,
            Poison,
            Blight,
            Collapse,
            Count
        }

        public delegate void OnDotInflictedServerGlobalDelegate(DotController dotController, ref InflictDotInfo inflictDotInfo);
        public static event OnDotInflictedServerGlobalDelegate onDotInflictedServerGlobal;

        public const float tickInterval = 0.25f;

        private sealed class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float damagePerTick;
            public int ticksLeft;
            public float timer;
        }

        public GameObject victimObject;
        private readonly List<DotStack> dotStacks = new List<DotStack>();

        // Host side, as the game applies a DoT: finds or adds the victim's controller, raises the global event
        // (whose handlers may change the info) and starts the DoT.
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            GameObject victim = inflictDotInfo.victimObject;
            if (victim == null || inflictDotInfo.dotIndex <= DotIndex.None || inflictDotInfo.dotIndex >= DotIndex.Count) return;
            HealthComponent health = victim.GetComponent<HealthComponent>();
            if (health == null || !health.alive) return;

            DotController controller = victim.GetComponent<DotController>();
            if (controller == null) controller = victim.AddComponent<DotController>();
            controller.victimObject = victim;

            onDotInflictedServerGlobal?.Invoke(controller, ref inflictDotInfo);
            controller.AddDot(inflictDotInfo);
        }

        private void AddDot(InflictDotInfo info)
        {
            int ticks = Math.Max(1, (int)Math.Floor(info.duration / tickInterval + 0.0001f));
            float perTick;
            if (info.totalDamage > 0f)
            {
                perTick = info.totalDamage / ticks;
            }
            else
            {
                CharacterBody attackerBody = info.attackerObject != null ? info.attackerObject.GetComponent<CharacterBody>() : null;
                float attackerDamage = attackerBody != null ? attackerBody.damage : 0f;
                perTick = attackerDamage * info.damageMultiplier * tickInterval;
            }
            dotStacks.Add(new DotStack
            {
                dotIndex = info.dotIndex,
                attackerObject = info.attackerObject,
                damagePerTick = perTick,
                ticksLeft = ticks
            });
        }

        private void Update()
        {
            HealthComponent health = victimObject != null ? victimObject.GetComponent<HealthComponent>() : null;
            if (health == null || !health.alive)
            {
                dotStacks.Clear();
                return;
            }

            float dt = Time.deltaTime;
            // Backwards, by index: a tick may kill the victim and its handlers may change this list.
            for (int i = dotStacks.Count - 1; i >= 0; i--)
            {
                if (i >= dotStacks.Count) continue;
                DotStack stack = dotStacks[i];
                stack.timer += dt;
                while (stack.timer >= tickInterval && stack.ticksLeft > 0)
                {
                    stack.timer -= tickInterval;
                    stack.ticksLeft--;
                    if (!health.alive) break;
                    GameObject attacker = stack.attackerObject != null ? stack.attackerObject : null;
                    health.TakeDamage(new DamageInfo
                    {
                        damage = stack.damagePerTick,
                        attacker = attacker,
                        inflictor = attacker,
                        position = victimObject.transform.position,
                        procCoefficient = 0f,
                        damageType = DamageType.DoT,
                        damageColorIndex = ColorFor(stack.dotIndex),
                        dotIndex = stack.dotIndex
                    });
                }
                if (stack.ticksLeft <= 0 && i < dotStacks.Count && dotStacks[i] == stack) dotStacks.RemoveAt(i);
            }
        }

        private static DamageColorIndex ColorFor(DotIndex dotIndex)
        {
            switch (dotIndex)
            {
                case DotIndex.Bleed: return DamageColorIndex.Bleed;
                case DotIndex.Burn:
                case DotIndex.Helfire: return DamageColorIndex.Burn;
                case DotIndex.Poison: return DamageColorIndex.Poison;
                case DotIndex.Blight: return DamageColorIndex.Blight;
                default: return DamageColorIndex.Default;
            }
        }
    }
}
