/*
 * Binds fourteen entries in four sections of the plugin's BepInEx config file, each with its
 * default and description. Bind hands back the entry already in the file when there is one, so a
 * user's saved value overrides the default given here. The fields are readonly references, but
 * each entry's Value can still change while the game runs; HostSettings.FromConfig copies the
 * twelve behaviour values out.
 */
using BepInEx.Configuration;

namespace EvilTimKeyboard
{
    /// <summary>
    /// The settings in BepInEx's config file. EnemyEnabled and MaxSpawnCount shape the EnemyType;
    /// the others drive the keyboard through HostSettings, the host's values.
    /// </summary>
    internal class PluginConfig
    {
        public readonly ConfigEntry<bool> EnemyEnabled;
        public readonly ConfigEntry<int> MaxSpawnCount;
        public readonly ConfigEntry<float> NormalSpeedMultiplier;
        public readonly ConfigEntry<float> ChaseSpeedMultiplier;
        public readonly ConfigEntry<float> NormalClackInterval;
        public readonly ConfigEntry<float> HoverHeight;
        public readonly ConfigEntry<float> DetectionRange;
        public readonly ConfigEntry<float> DetectionFOV;
        public readonly ConfigEntry<float> LoseSightSeconds;
        public readonly ConfigEntry<float> AttackRange;
        public readonly ConfigEntry<int> AttackDamage;
        public readonly ConfigEntry<float> AttackCooldown;
        public readonly ConfigEntry<float> KnockbackForce;
        public readonly ConfigEntry<float> KnockbackUpwardForce;

        public PluginConfig(ConfigFile config)
        {
            // The section and key strings are the names users see in the file; renaming one makes
            // a new entry, and the value saved under the old name is no longer read.
            EnemyEnabled = config.Bind("Spawning", "EnemyEnabled", true,
                "Whether the keyboard spawns at all.");
            MaxSpawnCount = config.Bind("Spawning", "MaxSpawnCount", 2,
                "How many keyboards can be out at once.");

            NormalSpeedMultiplier = config.Bind("Movement", "NormalSpeedMultiplier", 0.5f,
                "Wander speed as a multiple of the player's walk speed.");
            ChaseSpeedMultiplier = config.Bind("Movement", "ChaseSpeedMultiplier", 1.5f,
                "Chase speed as a multiple of the player's walk speed.");
            NormalClackInterval = config.Bind("Movement", "NormalClackInterval", 4f,
                "Seconds between clacks while wandering.");
            // No acceptable range is attached to any entry, so the 0 to 3 in this description is
            // not enforced by Bind, and a value outside it loads as written.
            HoverHeight = config.Bind("Movement", "HoverHeight", 0.3f,
                "Metres the model hovers above the floor (the host's value wins, 0 to 3).");

            DetectionRange = config.Bind("Detection", "DetectionRange", 8f,
                "How far it sees, in metres.");
            DetectionFOV = config.Bind("Detection", "DetectionFOV", 110f,
                "Field of view in degrees (360 sees all around).");
            LoseSightSeconds = config.Bind("Detection", "LoseSightSeconds", 10f,
                "Seconds without a sighting before it calms down and wanders again.");

            AttackRange = config.Bind("Attack", "AttackRange", 2f,
                "Distance in metres at which it starts the body-whip.");
            AttackDamage = config.Bind("Attack", "AttackDamage", 10,
                "Damage of a body-whip.");
            AttackCooldown = config.Bind("Attack", "AttackCooldown", 2.5f,
                "Seconds after a swing before the next one.");
            KnockbackForce = config.Bind("Attack", "KnockbackForce", 14f,
                "Horizontal push of a body-whip.");
            KnockbackUpwardForce = config.Bind("Attack", "KnockbackUpwardForce", 5f,
                "Upward push of a body-whip.");
        }
    }
}
