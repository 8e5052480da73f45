// Stand-in for the game's attacks (namespace RoR2): BulletAttack (a hitscan ray) and BlastAttack (a sphere).
// A plain stand-in written for this project's plug-in: the fields it reads and the methods it patches, which
// the host calls to hit bodies through the game's own path. There is no level geometry: bodies are spheres
// around their core positions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimDirection;
        public float maxDistance = 200f;
        public float radius;
        public float damage = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
        public bool isCrit;

        public struct BulletHit
        {
            public Vector3 point;
            public Vector3 direction;
            public float distance;
            public GameObject entityObject;
            public HealthComponent healthComponent;
        }

        // Hits, nearest first, every live body (not the owner, not on the owner's team) whose core lies within
        // radius + 1 of the ray segment.
        public void Fire()
        {
            float length = aimDirection.magnitude;
            if (length <= 0f || maxDistance <= 0f) return;
            Vector3 direction = aimDirection * (1f / length);

            TeamIndex ownerTeam = TeamIndex.None;
            if (owner != null)
            {
                TeamComponent ownerTeamComponent = owner.GetComponent<TeamComponent>();
                if (ownerTeamComponent != null) ownerTeam = ownerTeamComponent.teamIndex;
            }

            var hits = new List<BulletHit>();
            // Candidates come from CharacterBody's instance list, not from a physics query against
            // hurtboxes as in the game, so only core positions count.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || (owner != null && body.gameObject == owner)) continue;
                HealthComponent health = body.healthComponent;
                if (health == null || !health.alive) continue;
                TeamComponent team = body.teamComponent;
                if (ownerTeam != TeamIndex.None && team != null && team.teamIndex == ownerTeam) continue;

                Vector3 core = body.corePosition;
                float along = Vector3.Dot(core - origin, direction);
                if (along < 0f) along = 0f;
                if (along > maxDistance) along = maxDistance;
                Vector3 closest = origin + direction * along;
                if ((core - closest).magnitude > radius + 1f) continue;

                hits.Add(new BulletHit
                {
                    point = closest,
                    direction = direction,
                    distance = along,
                    entityObject = body.gameObject,
                    healthComponent = health
                });
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Count; i++)
            {
                BulletHit hit = hits[i];
                DefaultHitCallbackImplementation(this, ref hit);
            }
        }

        // One overload only: the plug-in transpiles the direct TakeDamage call in this body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            HealthComponent healthComponent = hitInfo.healthComponent;
            if (bulletAttack == null || healthComponent == null) return false;

            var damageInfo = new DamageInfo();
            damageInfo.attacker = bulletAttack.owner;
            damageInfo.inflictor = bulletAttack.weapon != null ? bulletAttack.weapon : bulletAttack.owner;
            damageInfo.position = hitInfo.point;
            damageInfo.damage = bulletAttack.damage;
            damageInfo.crit = bulletAttack.isCrit;
            damageInfo.damageType = bulletAttack.damageType;
            damageInfo.damageColorIndex = bulletAttack.damageColorIndex;
            damageInfo.procCoefficient = bulletAttack.procCoefficient;
            healthComponent.TakeDamage(damageInfo);
            return true;
        }
    }

    public class BlastAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public TeamIndex teamIndex = TeamIndex.None;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
        public bool crit;

        public struct Result
        {
            public int hitCount;
        }

        // Damages each live body whose core lies within radius of position and whose team differs from teamIndex.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result Fire()
        {
            var targets = new List<CharacterBody>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null) continue;
                HealthComponent health = body.healthComponent;
                if (health == null || !health.alive) continue;
                TeamComponent team = body.teamComponent;
                TeamIndex bodyTeam = team != null ? team.teamIndex : TeamIndex.None;
                if (bodyTeam == teamIndex) continue;
                if ((body.corePosition - position).magnitude > radius) continue;
                targets.Add(body);
            }

            var result = new Result();
            foreach (CharacterBody body in targets)
            {
                if (body == null) continue;
                HealthComponent health = body.healthComponent;
                if (health == null || !health.alive) continue;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    position = body.corePosition,
                    damage = baseDamage,
                    crit = crit,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    procCoefficient = procCoefficient
                });
                result.hitCount++;
            }
            return result;
        }
    }
}
