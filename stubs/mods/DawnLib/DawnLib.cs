// Stand-in for the DawnLib mod: its registration handlers, which rewrite every spawn weight of a
// moon to zero; the plugin's hooks top them up again.
namespace Dawn
{
    public static class ItemRegistrationHandler
    {
        public static void FreezeItemContent() { }
        public static void UpdateItemWeightsOnLevel(SelectableLevel level)
        {
            foreach (SpawnableItemWithRarity scrap in level.spawnableScrap) scrap.rarity = 0;
        }
    }

    public static class EnemyRegistrationHandler
    {
        public static void RegisterEnemies() { }
        public static void UpdateEnemyWeightsOnLevel(SelectableLevel level)
        {
            foreach (SpawnableEnemyWithRarity enemy in level.Enemies) enemy.rarity = 0;
        }
    }
}
