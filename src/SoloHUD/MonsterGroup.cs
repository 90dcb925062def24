namespace SoloHUD
{
    /// <summary>One level's worth of monster data, captured once per refresh.</summary>
    internal class MonsterGroup
    {
        public string Name;
        /// <summary>
        /// Taken from the first entry seen under this name; later entries never change it.
        /// </summary>
        public EnemyParent.Difficulty Difficulty;
        public int Total;    // entries of this monster in the level
        public int Active;   // currently spawned in the level
    }
}
