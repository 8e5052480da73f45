// Stand-in for the game's own assembly (namespace RoR2): bodies and health, teams, local users, masters,
// state machines, runs, the game's global events, catalogs and language. A plain stand-in written for this
// project's plug-in: only the members it calls, plus a few host-side members (marked "host side") with which
// the example and the tests play the game's part. Damage types live in Damage.cs, attacks in Attacks.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        // Live bodies: a body is listed while it is enabled.
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);

        public string baseNameToken = "";
        public bool isPlayerControlled;
        public Texture portraitIcon;
        public float moveSpeed = 7f;
        public float attackSpeed = 1f;
        public float crit = 1f;
        public float damage = 12f;
        public float radius = 1f;

        public CharacterMaster master { get; set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 corePosition => transform.position;

        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public float barrier;
        // The game's god mode: every hit is absorbed.
        public bool godMode;
        public float fullHealth { get; set; } = 100f;
        public float fullShield { get; set; }

        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        // One overload only: the plug-in patches it by name. Barrier goes first, then shield, then health; the hit
        // that takes health to zero reports the death through the scene's GlobalEventManager, if there is one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || damageInfo.rejected || !alive || godMode) return;
            float amount = damageInfo.damage;
            if (!(amount > 0f)) return;

            float before = combinedHealth;
            float remaining = amount;
            float fromBarrier = Math.Min(Math.Max(0f, barrier), remaining);
            barrier -= fromBarrier;
            remaining -= fromBarrier;
            float fromShield = Math.Min(Math.Max(0f, shield), remaining);
            shield -= fromShield;
            remaining -= fromShield;
            float fromHealth = Math.Min(health, remaining);
            health -= fromHealth;
            remaining -= fromHealth;

            if (health <= 0f)
            {
                health = 0f;
                var report = new DamageReport(damageInfo, this, amount - remaining, before);
                GlobalEventManager manager = GlobalEventManager.instance;
                if (manager != null) manager.OnCharacterDeath(report);
            }
        }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim != null ? Live(victim.body) : null;
            victimMaster = victimBody != null ? Live(victimBody.master) : null;
            attacker = damageInfo != null ? Live(damageInfo.attacker) : null;
            attackerBody = attacker != null ? Live(attacker.GetComponent<CharacterBody>()) : null;
            attackerMaster = attackerBody != null ? Live(attackerBody.master) : null;
        }

        private static T Live<T>(T obj) where T : UnityEngine.Object
        {
            return obj != null ? obj : null;
        }
    }

    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
        Count = 5
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public struct TeamMask
    {
        private byte mask;

        // Every team except the given one; Neutral counts as an enemy of everyone else.
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var result = new TeamMask { mask = (byte)((1 << (int)TeamIndex.Count) - 1) };
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) result.mask &= (byte)~(1 << (int)teamIndex);
            return result;
        }

        public bool HasTeam(TeamIndex teamIndex)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return false;
            return (mask & (1 << (int)teamIndex)) != 0;
        }
    }

    public class UserProfile
    {
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public UserProfile userProfile = new UserProfile();

        // The master's body; plain null once the master or the body object is gone.
        public CharacterBody cachedBody
        {
            get
            {
                CharacterMaster master = cachedMaster;
                if (master == null) return null;
                CharacterBody body = master.GetBody();
                return body != null ? body : null;
            }
        }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(localUsersList);

        public static LocalUser GetFirstLocalUser()
        {
            return localUsersList.Count > 0 ? localUsersList[0] : null;
        }

        // Host side: sign a local user in or out.
        public static void AddUser(LocalUser user)
        {
            if (user != null && !localUsersList.Contains(user)) localUsersList.Add(user);
        }

        public static void ClearUsers()
        {
            localUsersList.Clear();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        private CharacterBody body;

        public CharacterBody GetBody()
        {
            if (body == null || body.gameObject == null) return null;
            return body;
        }

        // Host side: the body this master controls now (null when it has none).
        public void SetBody(CharacterBody newBody)
        {
            body = newBody;
            if (newBody != null) newBody.master = this;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityState state { get; private set; }

        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            if (newState != null)
            {
                newState.outer = this;
                newState.OnEnter();
            }
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;

        private void OnEnable()
        {
            instance = this;
        }

        // A run starts at its first frame, as in the game.
        private void Start()
        {
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDisable()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onDeathProcServer;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            onDeathProcServer?.Invoke(damageReport);
        }
    }

    public static class InstanceTracker
    {
        private static class Holder<T>
        {
            public static readonly List<T> list = new List<T>();
        }

        public static List<T> GetInstancesList<T>() where T : MonoBehaviour
        {
            return Holder<T>.list;
        }

        public static void Add<T>(T instance) where T : MonoBehaviour
        {
            if (instance != null && !Holder<T>.list.Contains(instance)) Holder<T>.list.Add(instance);
        }

        public static void Remove<T>(T instance) where T : MonoBehaviour
        {
            Holder<T>.list.Remove(instance);
        }
    }

    public struct LayerIndex
    {
        public readonly int intVal;
        public int mask => 1 << intVal;

        private LayerIndex(int layer)
        {
            intVal = layer;
        }

        public static readonly LayerIndex world = new LayerIndex(0);
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

        // The text for a token, or the token itself when there is none.
        public static string GetString(string token)
        {
            if (token == null) return "";
            return strings.TryGetValue(token, out string text) ? text : token;
        }

        // Host side: give a token its text (null removes it).
        public static void SetString(string token, string text)
        {
            if (token == null) return;
            if (text == null) strings.Remove(token);
            else strings[token] = text;
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName = "";
        public string cachedName = "";
        public string nameToken = "";
    }

    public static class SceneCatalog
    {
        private static SceneDef currentSceneDef;

        public static SceneDef GetSceneDefForCurrentScene()
        {
            return currentSceneDef != null ? currentSceneDef : null;
        }

        // Host side: the scene now loaded (null for none).
        public static void SetCurrentScene(SceneDef sceneDef)
        {
            currentSceneDef = sceneDef;
        }
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static IEnumerable<CharacterBody> allBodyPrefabBodyBodyComponents
        {
            get
            {
                var bodies = new List<CharacterBody>();
                foreach (GameObject prefab in bodyPrefabs)
                {
                    if (prefab == null) continue;
                    CharacterBody body = prefab.GetComponent<CharacterBody>();
                    if (body != null) bodies.Add(body);
                }
                return bodies;
            }
        }

        // The registered prefab with this object name, or null.
        public static GameObject FindBodyPrefab(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName)) return null;
            foreach (GameObject prefab in bodyPrefabs)
            {
                if (prefab != null && prefab.name == bodyName) return prefab;
            }
            return null;
        }

        // Host side: add a body prefab to the catalog.
    }

    public class RoR2Application : MonoBehaviour
    {
        // Read by name through reflection; the host sets it while a pause screen is shown.
        public static GameObject pauseScreenInstance;
    }
}

namespace RoR2.Projectile
{
    // Listed by InstanceTracker while enabled.
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;

        private void OnEnable()
        {
            InstanceTracker.Add(this);
        }

        private void OnDisable()
        {
            InstanceTracker.Remove(this);
        }
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
    }
}
