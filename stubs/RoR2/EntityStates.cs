// Stand-in for the game's entity states (namespace EntityStates). A plain stand-in: only what the plug-in uses.
namespace EntityStates
{
    public class EntityState { }
    public class BasicMeleeAttack : EntityState { }
}
