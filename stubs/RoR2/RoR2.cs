// Stand-in for the game's own assembly (namespace RoR2): bodies, health and damage, teams, local users,
// runs and the game's events. A plain stand-in written for this project's plug-in: only the members it calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour { }
    public class HealthComponent : MonoBehaviour
    {
        public void TakeDamage(DamageInfo damageInfo) { }
    }
    public class DamageInfo { }
    public class DamageReport { }
    [Flags]
    public enum DamageType : ulong { Generic = 0 }
    public struct DamageTypeCombo { }
    public enum DamageColorIndex : byte { Default = 0 }
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1 }
    }
    public struct InflictDotInfo { }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public class TeamComponent : MonoBehaviour { }
    public struct TeamMask { }
    public static class LocalUserManager { }
    public class LocalUser { }
    public class UserProfile { }
    public class CharacterMaster : MonoBehaviour { }
    public class EntityStateMachine : MonoBehaviour { }
    public class Run : MonoBehaviour { }
    public class GlobalEventManager : MonoBehaviour { }
    public class BulletAttack
    {
        public void DefaultHitCallbackImplementation() { }
    }
    public class BlastAttack
    {
        public void Fire() { }
    }
    public static class InstanceTracker { }
    public struct LayerIndex { }
    public static class Language { }
    public static class SceneCatalog { }
    public class SceneDef : ScriptableObject { }
    public static class BodyCatalog { }
    public class RoR2Application : MonoBehaviour { }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour { }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }
}
