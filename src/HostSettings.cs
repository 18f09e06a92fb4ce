/*
 * Turns the host's config into plain numbers for the keyboard to run on. FromConfig reads each
 * entry's Value once, so the object holds the values from the moment it is built, and later edits
 * to the config entries do not reach an existing HostSettings. EnemyEnabled and MaxSpawnCount are
 * not carried over.
 */
namespace EvilTimKeyboard
{
    /// <summary>
    /// The values the server runs the keyboard with, taken from the host's config.
    /// </summary>
    internal class HostSettings
    {
        public float NormalSpeedMultiplier;
        public float ChaseSpeedMultiplier;
        public float NormalClackInterval;
        public float DetectionRange;
        public float DetectionFOV;
        public float LoseSightSeconds;
        public float AttackRange;
        public int AttackDamage;
        public float AttackCooldown;
        public float KnockbackForce;
        public float KnockbackUpwardForce;
        public float HoverHeight;

        /// <summary>
        /// Each of the twelve fields is copied straight across with no clamping, so a HoverHeight
        /// outside the 0 to 3 named in the config's description passes through unchanged here.
        /// </summary>
        public static HostSettings FromConfig(PluginConfig config)
        {
            return new HostSettings
            {
                NormalSpeedMultiplier = config.NormalSpeedMultiplier.Value,
                ChaseSpeedMultiplier = config.ChaseSpeedMultiplier.Value,
                NormalClackInterval = config.NormalClackInterval.Value,
                DetectionRange = config.DetectionRange.Value,
                DetectionFOV = config.DetectionFOV.Value,
                LoseSightSeconds = config.LoseSightSeconds.Value,
                AttackRange = config.AttackRange.Value,
                AttackDamage = config.AttackDamage.Value,
                AttackCooldown = config.AttackCooldown.Value,
                KnockbackForce = config.KnockbackForce.Value,
                KnockbackUpwardForce = config.KnockbackUpwardForce.Value,
                HoverHeight = config.HoverHeight.Value,
            };
        }
    }
}
