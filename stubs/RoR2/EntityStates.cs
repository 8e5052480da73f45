// Stand-in for the game's entity states (namespace EntityStates): the states an EntityStateMachine runs.
// A plain stand-in: only what the plug-in uses, plus a few plain states the host may put on machines.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public GameObject gameObject => outer != null ? outer.gameObject : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }
    }

    public class Idle : EntityState { }
    public class GenericCharacterMain : EntityState { }
    public class BasicMeleeAttack : EntityState { }
}
