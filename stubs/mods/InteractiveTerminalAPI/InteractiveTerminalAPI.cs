// Stand-in for the InteractiveTerminalAPI mod: the manager whose lingering instance keeps a
// player from leaving the terminal.
using UnityEngine;

namespace InteractiveTerminalAPI.UI
{
    public class InteractiveTerminalManager : MonoBehaviour
    {
        public static InteractiveTerminalManager Instance;
    }
}
