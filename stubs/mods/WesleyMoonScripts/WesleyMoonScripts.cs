// Stand-in for the WesleyMoonScripts mod: its progression list, where a moon can be forced locked.
using System.Collections.Generic;

namespace WesleyMoonScripts.ScriptableObjects
{
    public class LevelProgressionConfig
    {
        public string sceneName;
        public string planetName;
        public bool forceLock;
    }

    public static class WesleyProgressionIntegration
    {
        public static List<LevelProgressionConfig> AllLevels = new List<LevelProgressionConfig>();
    }
}
