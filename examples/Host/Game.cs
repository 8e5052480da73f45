// The mod loader's and the game's part, played plainly on the stand-ins: the example and the tests drive the
// plug-in through it. BepInEx creates the plug-in; the game spawns bodies and hits them through its own calls.
using System;
using System.IO;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

public static class Game
{
    /// <summary>
    /// Every Tick advances the engine loop by this fixed step, so a duration in seconds becomes a
    /// whole number of frames. For example, 0.5 s is 30 frames and 1 s is 60.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>
    /// Holds the body from the most recent SpawnPlayer call and is null until that call. Spawning
    /// again replaces it.
    /// </summary>
    public static CharacterBody Player { get; private set; }

    // BepInEx's part: the folder, then the plug-in created as the loader creates it (Awake, OnEnable). The
    // dev-backup registry folder is pointed at a folder of the host's own that does not exist.
    public static Plugin LoadPlugin(string bepInExRoot)
    {
        // These resets run before anything is created, so a repeated load does not start from
        // objects or local users left by an earlier one.
        EngineLoop.Reset();
        LocalUserManager.ClearUsers();
        Environment.SetEnvironmentVariable("ROR2MOD_DEV_REGISTRY_ROOT", Path.Combine(bepInExRoot, "no-dev-registry"));
        // This must come before the plug-in is added on the last line: the BaseUnityPlugin
        // constructor builds its .cfg path from Paths.ConfigPath.
        Paths.SetRoot(bepInExRoot);
        // The event manager and the current scene are created before the plug-in, so they already
        // exist when its Awake and OnEnable run.
        new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
        SceneCatalog.SetCurrentScene(new SceneDef { baseSceneName = "golemplains", cachedName = "golemplains", nameToken = "MAP_GOLEMPLAINS_TITLE" });
        return new GameObject("BepInEx_DeathViz").AddComponent<Plugin>();
    }

    public static void StartRun()
    {
        new GameObject("Run").AddComponent<Run>();
        // One frame is ticked so the new Run has been through the engine loop once before any body
        // spawns.
        Tick(1);
    }

    public static CharacterBody SpawnPlayer(Vector3 position, float health = 110f)
    {
        CharacterMaster master = new GameObject("CommandoMaster").AddComponent<CharacterMaster>();
        master.teamIndex = TeamIndex.Player;
        Player = SpawnBody("CommandoBody", "COMMANDO_BODY_NAME", TeamIndex.Player, position, health);
        Player.isPlayerControlled = true;
        master.SetBody(Player);
        // Clearing first leaves exactly one local user, and its master owns the newest player,
        // even when SpawnPlayer is called more than once.
        LocalUserManager.ClearUsers();
        LocalUserManager.AddUser(new LocalUser { cachedMaster = master });
        return Player;
    }

    public static CharacterBody SpawnMonster(string name, Vector3 position, float health = 200f)
    {
        // For example, "Lemurian" gives the object "LemurianBody" and the token
        // "LEMURIAN_BODY_NAME".
        return SpawnBody(name + "Body", name.ToUpperInvariant() + "_BODY_NAME", TeamIndex.Monster, position, health);
    }

    private static CharacterBody SpawnBody(string objectName, string token, TeamIndex team, Vector3 position, float health)
    {
        GameObject go = new GameObject(objectName);
        go.transform.position = position;
        go.AddComponent<TeamComponent>().teamIndex = team;
        HealthComponent healthComponent = go.AddComponent<HealthComponent>();
        healthComponent.fullHealth = health;
        healthComponent.health = health;
        // Three state machines are added, one for each name. "Body" starts in
        // GenericCharacterMain, and "Weapon" and "Aim" start in Idle.
        foreach (string machine in new[] { "Body", "Weapon", "Aim" })
        {
            EntityStateMachine stateMachine = go.AddComponent<EntityStateMachine>();
            stateMachine.customName = machine;
            stateMachine.SetState(machine == "Body" ? new GenericCharacterMain() : new Idle());
        }
        // The CharacterBody is added last, so the team, health and state-machine components are
        // already on the object when it is created.
        CharacterBody body = go.AddComponent<CharacterBody>();
        body.baseNameToken = token;
        return body;
    }

    public static void Tick(int frames)
    {
        // A zero or negative count ticks nothing.
        for (int i = 0; i < frames; i++) EngineLoop.Tick(FrameTime);
    }

    public static void Seconds(float seconds)
    {
        // Rounding gives whole frames, so 1.5 s is 90 ticks. A duration under half a frame rounds
        // to zero and ticks nothing.
        Tick(Mathf.RoundToInt(seconds / FrameTime));
    }

    public static DamageInfo Melee(CharacterBody attacker, CharacterBody victim, float damage)
    {
        // The attacker is also the inflictor. No attack object is involved: TakeDamage is called
        // directly.
        DamageInfo info = new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, position = victim.corePosition };
        victim.healthComponent.TakeDamage(info);
        return info;
    }

    // A projectile owned by the attacker flies to the victim over the given time (listed by InstanceTracker
    // while it flies), hits it and is destroyed.
    public static void Projectile(CharacterBody owner, CharacterBody victim, float damage, float flightSeconds = 0.5f)
    {
        GameObject projectile = new GameObject("LemurianFireball");
        projectile.transform.position = owner.corePosition;
        projectile.AddComponent<ProjectileController>().owner = owner.gameObject;
        Vector3 start = owner.corePosition;
        // At least one frame always passes, so a flight time of 0 still takes one tick.
        int frames = Mathf.Max(1, Mathf.RoundToInt(flightSeconds / FrameTime));
        for (int i = 1; i <= frames; i++)
        {
            // The projectile moves toward the victim's current core position every frame, so it
            // follows a moving victim. On the last step (i == frames) it sits exactly on the
            // victim.
            projectile.transform.position = Vector3.Lerp(start, victim.corePosition, i / (float)frames);
            Tick(1);
        }
        // Damage lands while the projectile object still exists, with the projectile as inflictor
        // and the owner as attacker. Only after that is it destroyed.
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = owner.gameObject, inflictor = projectile, damage = damage, position = victim.corePosition });
        UnityEngine.Object.Destroy(projectile);
    }

    public static void Bullet(CharacterBody owner, CharacterBody victim, float damage)
    {
        // The aim is the raw offset, which BulletAttack.Fire normalises. If owner and victim share
        // a core position, the length is 0 and the bullet hits nothing. It can also hit any other
        // non-allied body near the line.
        new BulletAttack { owner = owner.gameObject, weapon = owner.gameObject, origin = owner.corePosition, aimDirection = victim.corePosition - owner.corePosition, damage = damage }.Fire();
    }

    public static void Blast(CharacterBody attacker, Vector3 position, float radius, float damage)
    {
        // The blast is always on the Monster team, whoever the attacker is. It therefore damages
        // every non-Monster body within the radius and spares monsters.
        new BlastAttack { attacker = attacker.gameObject, inflictor = attacker.gameObject, position = position, radius = radius, baseDamage = damage, teamIndex = TeamIndex.Monster }.Fire();
    }

    public static void Dot(CharacterBody attacker, CharacterBody victim, DotController.DotIndex dot, float duration, float totalDamage)
    {
        InflictDotInfo info = new InflictDotInfo { victimObject = victim.gameObject, attackerObject = attacker.gameObject, dotIndex = dot, duration = duration, totalDamage = totalDamage };
        DotController.InflictDot(ref info);
    }
}
