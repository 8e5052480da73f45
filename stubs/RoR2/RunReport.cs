// Stand-in for the game's run report screen (namespace RoR2.UI): the panel the game shows after a run ends.
// A plain stand-in written for this project's plug-in: an empty behaviour; the plug-in only looks for an active
// one by its type name.
using UnityEngine;

namespace RoR2.UI
{
    public class GameEndReportPanelController : MonoBehaviour
    {
    }
}
