/*
 * Maps telemetry records of the player, the killer, enemy snapshots, death candidates, events and
 * projectiles to portrait textures. Each public entry point pulls out an id/type pair and passes
 * it to ResolveEnemy. ResolveEnemy tries the live body whose instance ID string matches, then a
 * catalog prefab by name, then a catalog body whose name token matches, and returns null if all of
 * these fail.
 */
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

/// <summary>
/// Resolves death-flow portrait icons without fabricated fallback art. Live body identity
/// wins when the exact instance still exists; catalog lookups then use body/token identity
/// to recover enemies and survivors that are absent from the live body list.
/// </summary>
public static class DeathVizRuntimeEnemyIconResolver
{
    /// <summary>
    /// Ignores the telemetry while any player-controlled live body has a portrait, returning the
    /// first such body in the instance list.
    /// </summary>
    public static Texture2D ResolvePlayer(RunTelemetry telemetry)
    {
        Texture2D live = ResolveLivePlayerPortrait();
        if (live != null)
        {
            return live;
        }

        if (telemetry == null)
        {
            return null;
        }

        // Survivor token is player identity (already captured from the live player), not a
        // fabricated portrait.
        string token = telemetry.player_survivor_token;
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // The survivor token goes through the same catalog lookup used for enemy types.
        return ResolveBodyPrefabPortrait(token);
    }

    public static Texture2D ResolveKiller(RunTelemetry telemetry)
    {
        if (telemetry == null || telemetry.death == null || telemetry.death.killer == null)
        {
            return null;
        }

        return ResolveEnemy(telemetry.death.killer.id, telemetry.death.killer.type);
    }

    public static Texture2D ResolveEnemySnapshot(EnemySnapshot enemy)
    {
        if (enemy == null)
        {
            return null;
        }

        return ResolveEnemy(enemy.id, enemy.type);
    }

    public static Texture2D ResolveDeathCandidate(DeathCandidate candidate)
    {
        if (candidate == null)
        {
            return null;
        }

        return ResolveEnemy(candidate.attacker_id, candidate.attacker_type);
    }

    public static Texture2D ResolveFromEvent(TelemetryEvent e)
    {
        if (e == null)
        {
            return null;
        }

        return ResolveEnemy(e.attacker_id, e.attacker_type);
    }

    public static Texture2D ResolveFromProjectile(ProjectileTrack track)
    {
        if (track == null)
        {
            return null;
        }

        return ResolveEnemy(track.owner_id, track.owner_type);
    }

    /// <summary>
    /// The live body comes first so that the exact instance wins; the type is only used once that
    /// instance is gone or has no portrait.
    /// </summary>
    public static Texture2D ResolveEnemy(string enemyId, string enemyType)
    {
        Texture2D live = ResolveLiveBodyPortrait(enemyId);
        if (live != null)
        {
            return live;
        }

        Texture2D prefab = ResolveBodyPrefabPortrait(enemyType);
        if (prefab != null)
        {
            return prefab;
        }

        // No fallback portrait is fabricated.
        return null;
    }

    private static Texture2D ResolveLivePlayerPortrait()
    {
        ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
        for (int i = 0; i < bodies.Count; i++)
        {
            CharacterBody body = bodies[i];
            if (body == null || body.gameObject == null)
            {
                continue;
            }

            if (!body.isPlayerControlled)
            {
                continue;
            }

            Texture2D portrait = body.portraitIcon as Texture2D;
            if (portrait != null)
            {
                return portrait;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches on GameObject.GetInstanceID formatted with ToString, compared ordinally. A destroyed
    /// body is no longer listed, so its lookup falls through to the catalog.
    /// </summary>
    private static Texture2D ResolveLiveBodyPortrait(string enemyId)
    {
        if (string.IsNullOrWhiteSpace(enemyId))
        {
            return null;
        }

        ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
        for (int i = 0; i < bodies.Count; i++)
        {
            CharacterBody body = bodies[i];
            if (body == null || body.gameObject == null)
            {
                continue;
            }

            string instanceId = body.gameObject.GetInstanceID().ToString();
            if (!string.Equals(instanceId, enemyId, System.StringComparison.Ordinal))
            {
                continue;
            }

            Texture2D portrait = body.portraitIcon as Texture2D;
            if (portrait != null)
            {
                return portrait;
            }
        }

        return null;
    }

    /// <summary>
    /// First tries the name lookup. It then scans all body prefabs for a case-insensitive
    /// baseNameToken match, returning the first one with a Texture2D portrait. A portrait that is a
    /// Texture but not a Texture2D counts as missing.
    /// </summary>
    private static Texture2D ResolveBodyPrefabPortrait(string bodyTypeOrToken)
    {
        if (string.IsNullOrWhiteSpace(bodyTypeOrToken))
        {
            return null;
        }

        GameObject prefab = BodyCatalog.FindBodyPrefab(bodyTypeOrToken);
        if (prefab != null)
        {
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            if (body != null && body.portraitIcon is Texture2D direct)
            {
                return direct;
            }
        }

        System.Collections.Generic.IEnumerable<CharacterBody> all = BodyCatalog.allBodyPrefabBodyBodyComponents;
        if (all == null)
        {
            return null;
        }

        foreach (CharacterBody body in all)
        {
            if (body == null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(body.baseNameToken))
            {
                continue;
            }

            if (string.Equals(body.baseNameToken, bodyTypeOrToken, System.StringComparison.OrdinalIgnoreCase))
            {
                Texture2D portrait = body.portraitIcon as Texture2D;
                if (portrait != null)
                {
                    return portrait;
                }
            }
        }

        return null;
    }
}
