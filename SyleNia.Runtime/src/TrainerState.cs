namespace SyleNia.Runtime
{
    /// <summary>
    /// The trainer's state as the [Trainer] settings start it. Each option is on only when the
    /// trainer is enabled and its own key asks for it.
    /// </summary>
    public static class TrainerState
    {
        public static bool GodMode { get; private set; }
        public static bool InfiniteSkills { get; private set; }
        public static bool AllWeaponsUnlocked { get; private set; }

        /// <summary>
        /// Reads RecompConfig, so it must run after RecompConfig.Load.
        /// </summary>
        public static void ApplyStartupConfig()
        {
            bool enabled = RecompConfig.TrainerEnabled;
            GodMode = enabled && RecompConfig.StartWithGodMode;
            InfiniteSkills = enabled && RecompConfig.StartWithInfiniteSkills;
            AllWeaponsUnlocked = enabled && RecompConfig.StartWithAllWeapons;
            RecompLog.Info(string.Format(
                "Trainer startup (Enabled={0}): GodMode={1}, InfiniteSkills={2}, AllWeaponsUnlocked={3}",
                enabled, GodMode, InfiniteSkills, AllWeaponsUnlocked));
        }
    }
}
