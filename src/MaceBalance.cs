/*
 * Turns a fall height into whole-hp smash damage using a piecewise linear curve: flat base damage
 * up to the dead height, a rise of damagePerMeter until kneeDamage, a slope scaled by
 * postKneeSlopeScale after that, and an optional second knee with a further scale.
 * ResolveSecondKnee is shared by ComputeDamage and TryComputeKneeInfo so both derive the same knee
 * values. Missing or unusable settings fall back to base damage, or to 0 when settings is null.
 * Damage values are also mapped to a special-hit flag and to a battery bar cost.
 */
using System;

namespace Mace {
    public static class MaceBalance {
        /// <summary>
        /// Used only when both raw second-knee settings are exactly zero.
        /// </summary>
        internal const float DefaultSecondKneeDamage = 500f;
        internal const float DefaultSecondKneeSlopeScale = 0.5f;

        internal static void ResolveSecondKnee(
            float rawSecondKneeDamage,
            float rawSecondKneeSlopeScale,
            out float secondKneeDamage,
            out float secondKneeSlopeScale) {
            // Both being zero counts as unset. If only one is zero, the raw pair passes through
            // unchanged, so damage 800 with scale 0 gives a flat curve past the second knee.
            if (rawSecondKneeDamage == 0f && rawSecondKneeSlopeScale == 0f) {
                secondKneeDamage = DefaultSecondKneeDamage;
                secondKneeSlopeScale = DefaultSecondKneeSlopeScale;
                return;
            }

            secondKneeDamage = rawSecondKneeDamage;
            secondKneeSlopeScale = rawSecondKneeSlopeScale;
        }

        /// <summary>
        /// Computes the smash damage (whole hp) for a hit landing after the given fall height,
        /// using the mace's balance curve and the settings' parameters: dead-zone plateau ->
        /// first knee -> scaled post-knee growth -> second knee -> further scaled growth.
        /// </summary>
        public static int ComputeDamage(float height, MaceSettings settings) {
            if (settings == null) return 0;
            return ComputeDamage(height, settings, settings.baseDamage);
        }

        /// <summary>
        /// Computes smash damage from an explicit fall height and base damage.
        /// </summary>
        public static int ComputeDamage(float height, MaceSettings settings, int baseDamage) {
            if (settings == null) {
                return 0;
            }

            float deadHeight = settings.deadHeight;
            float damagePerMeter = settings.damagePerMeter;
            int kneeDamage = settings.kneeDamage;
            float postKneeSlopeScale = settings.postKneeSlopeScale;
            ResolveSecondKnee(
                settings.secondKneeDamage,
                settings.secondKneeSlopeScale,
                out float secondKneeDamage,
                out float secondKneeSlopeScale);

            // Non-finite inputs return base damage instead of letting NaN or infinity reach the
            // arithmetic.
            if (!IsFinite(height) || !IsFinite(deadHeight) || !IsFinite(damagePerMeter) || !IsFinite(postKneeSlopeScale)) {
                return baseDamage;
            }
            // Without a positive rise, or with a knee at or below base, the curve cannot climb, so
            // it stays flat at base.
            if (damagePerMeter <= 0f || kneeDamage <= baseDamage) {
                return baseDamage;
            }
            if (height <= deadHeight) {
                return baseDamage;
            }

            // The height at which the first segment reaches kneeDamage. Example: deadHeight 3,
            // base 10, knee 50, damagePerMeter 8 gives 3 + 40/8 = 8.
            float kneeHeight = deadHeight + (float)((kneeDamage - (double)baseDamage) / damagePerMeter);

            // First segment: dead zone -> first knee.
            if (height <= kneeHeight) {
                // With the example above, height 5 gives 10 + 8 * 2 = 26.
                double damage = baseDamage + (double)damagePerMeter * (height - deadHeight);
                return RoundToInt(damage);
            }

            // Second segment: first knee -> second knee.
            float firstSlope = postKneeSlopeScale > 0f ? postKneeSlopeScale : 0f;
            double firstPostKneeSlope = (double)damagePerMeter * firstSlope;
            // The second knee needs a rising first post-knee slope, because its height is found by
            // dividing by that slope. Its damage must also lie above kneeDamage.
            bool hasSecondKnee = firstPostKneeSlope > 0d
                && IsFinite(secondKneeDamage) && secondKneeDamage > kneeDamage
                && IsFinite(secondKneeSlopeScale) && secondKneeSlopeScale >= 0f;
            // Example: slope scale 0.5 gives a slope of 4 hp/m, and secondKneeDamage 500 puts the
            // second knee at 8 + 450/4 = 120.5.
            double secondKneeHeight = hasSecondKnee
                ? kneeHeight + ((double)secondKneeDamage - kneeDamage) / firstPostKneeSlope
                : double.NaN;
            double secondPostKneeSlope = hasSecondKnee ? firstPostKneeSlope * secondKneeSlopeScale : 0d;

            if (!hasSecondKnee || height <= secondKneeHeight) {
                // Below the second knee, or no usable second knee: keep the first post-knee slope.
                double damage = kneeDamage + firstPostKneeSlope * (height - kneeHeight);
                return RoundToInt(damage);
            }

            // Third segment: beyond the second knee.
            {
                // Continuing the example with a second scale of 0.5, the slope is 2, so height
                // 130.5 gives 500 + 2 * 10 = 520.
                double damage = secondKneeDamage + secondPostKneeSlope * (height - secondKneeHeight);
                return RoundToInt(damage);
            }
        }

        /// <summary>
        /// Repeats ComputeDamage's knee derivation without a height and returns the curve's
        /// breakpoints and slopes. It returns true once the first knee is defined. The second-knee
        /// height and slope stay NaN when no usable second knee exists.
        /// </summary>
        internal static bool TryComputeKneeInfo(
            MaceSettings settings,
            int baseDamage,
            out float kneeHeight,
            out float postKneeSlope,
            out float secondKneeDamage,
            out float secondKneeSlopeScale,
            out float secondKneeHeight,
            out float secondKneeSlope) {
            // Every output starts as NaN, so any early false return leaves the outputs undefined
            // rather than stale.
            kneeHeight = float.NaN;
            postKneeSlope = float.NaN;
            secondKneeDamage = float.NaN;
            secondKneeSlopeScale = float.NaN;
            secondKneeHeight = float.NaN;
            secondKneeSlope = float.NaN;

            if (settings == null) {
                return false;
            }

            float deadHeight = settings.deadHeight;
            float damagePerMeter = settings.damagePerMeter;
            int kneeDamage = settings.kneeDamage;
            float postKneeSlopeScale = settings.postKneeSlopeScale;
            ResolveSecondKnee(
                settings.secondKneeDamage,
                settings.secondKneeSlopeScale,
                out secondKneeDamage,
                out secondKneeSlopeScale);

            if (!IsFinite(deadHeight) || !IsFinite(damagePerMeter) || !IsFinite(postKneeSlopeScale)) {
                return false;
            }
            if (damagePerMeter <= 0f || kneeDamage <= baseDamage) {
                return false;
            }

            kneeHeight = deadHeight + (float)((kneeDamage - (double)baseDamage) / damagePerMeter);

            float firstSlope = postKneeSlopeScale > 0f ? postKneeSlopeScale : 0f;
            double firstPostKneeSlope = (double)damagePerMeter * firstSlope;
            // Slope in hp per meter past the first knee, and 0 when the scale was clamped.
            postKneeSlope = (float)firstPostKneeSlope;

            if (firstPostKneeSlope > 0d && IsFinite(secondKneeDamage) && secondKneeDamage > kneeDamage
                && IsFinite(secondKneeSlopeScale) && secondKneeSlopeScale >= 0f) {
                secondKneeHeight = (float)(kneeHeight + (secondKneeDamage - (double)kneeDamage) / firstPostKneeSlope);
                secondKneeSlope = (float)(firstPostKneeSlope * secondKneeSlopeScale);
            }

            return true;
        }

        /// <summary>True when the smash damage is above the settings' base damage.</summary>
        public static bool IsSpecial(int damage, MaceSettings settings) {
            return settings != null && damage > settings.baseDamage;
        }

        /// <summary>True when the smash damage is above the explicit base.</summary>
        public static bool IsSpecial(int damage, MaceSettings settings, int baseDamage) {
            // Only settings is checked for null. The explicit base is compared as given.
            return settings != null && damage > baseDamage;
        }

        /// <summary>Battery bars the mace charges for a smash of this damage (whole bars).</summary>
        public static int CostBars(int damage, MaceSettings settings) {
            if (settings == null) return 0;
            // The threshold is inclusive: damage equal to it still costs normalCostBars.
            return damage <= settings.heavyCostDamageThreshold ? settings.normalCostBars : settings.heavyCostBars;
        }

        private static bool IsFinite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Clamps to the int range instead of casting out-of-range values, and maps NaN to 0.
        /// Midpoints round away from zero, so 26.5 becomes 27.
        /// </summary>
        private static int RoundToInt(double value) {
            if (double.IsNaN(value)) return 0;
            if (value >= int.MaxValue) return int.MaxValue;
            if (value <= int.MinValue) return int.MinValue;
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }
}
