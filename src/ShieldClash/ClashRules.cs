/*
 * Numeric rules for a clash: which shield drop-prefab names count as round, whether a body fits
 * the configured limits, how strongly a foe resists, what holding or driving costs in stamina per
 * second, and when stamina is critical.
 */
using System;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashRules
    {
        internal static bool IsRound(string prefab)
        {
            switch (prefab)
            {
            case "ShieldWood": case "ShieldGold": case "ShieldBanded": case "ShieldSilver":
            case "ShieldRoots": case "ShieldBlackmetal": case "ShieldCarapace": case "ShieldFlametal":
                return true;
            default:
                return false;
            }
        }

        internal static bool Finite(double n)
        {
            return !double.IsNaN(n) && !double.IsInfinity(n);
        }

        internal static bool FitsBody(double mass, double height, double maxMass, double maxHeight)
        {
            return Finite(mass) && Finite(height) && mass > 0.0 && height > 0.0 && mass <= maxMass && height <= maxHeight;
        }

        internal static double Resistance(double mass, double height, int level)
        {
            // Unusable size data is treated as the heaviest case.
            if (!Finite(mass) || !Finite(height) || mass <= 0.0 || height <= 0.0) return 2.5;
            // A level 1 body of mass 20 and height 1.85 gives 1.0; each level above 1 adds 15%, so
            // level 3 gives 1.3, clamped to 0.65..2.5.
            double value = Math.Sqrt(mass / 20.0) * Math.Sqrt(height / 1.85) * (1.0 + 0.15 * Math.Max(0, level - 1));
            return Math.Max(0.65, Math.Min(2.5, value));
        }

        internal static double Cost(double resistance, double forward, double side)
        {
            double a = Math.Abs(forward), b = Math.Abs(side);
            // Near-zero input counts as holding.
            if (a + b < 0.05) return 12.0 * resistance;
            // Direction rates are averaged by weight and added to the base 12: forward 8, back 10,
            // side 12. Pure forward gives 20, and equal forward and side give (12 + 10) = 22, each
            // times resistance.
            return (12.0 + ((a * (forward >= 0.0 ? 8.0 : 10.0) + b * 12.0) / (a + b))) * resistance;
        }

        internal static bool Critical(double stamina, double maximum, double fraction)
        {
            // A bad or non-positive maximum counts as critical.
            return !Finite(stamina) || !Finite(maximum) || maximum <= 0.0 || stamina <= maximum * fraction;
        }
    }
}
