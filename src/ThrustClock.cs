/*
 * Times one spear thrust. ThrustClock moves a phase from 0 to 1, following the animator's
 * normalized time when usable and a speed-based timer otherwise. After Impact or Release it
 * switches to a hold-then-recovery timer. Extension and Aim come from ThrustMotion's curves: pull
 * back, launch to full reach at the hit phase, hold briefly, then return. A carried Reset blends
 * from the previous values over 0.12 seconds. ThrustMotion also holds travel constants and a
 * two-bone reach solver.
 */
using System;
using UnityEngine;

namespace ShieldTactics
{
  internal sealed class ThrustClock
  {
    internal float Phase { get; private set; }
    float length = 0.6f;
    float hit = 0.5f;
    /// <summary>
    /// Seconds since contact, negative while still thrusting; Release starts it at
    /// ImpactHoldSeconds so the hold is skipped.
    /// </summary>
    float contactAge = -1f;
    float releaseExtension = 1f;
    float releaseAim = 1f;
    /// <summary>
    /// Before the animator time is first accepted, only values up to 0.35 are trusted, so a clip
    /// reporting a late time at the start falls back to the timer.
    /// </summary>
    bool sampled;
    float bridgeAge = -1f;
    float bridgeFrom;
    float chainAim;

    internal bool Recovering => contactAge >= 0f && !Complete;
    internal bool Complete => contactAge >= ThrustMotion.ImpactHoldSeconds + ThrustMotion.RecoverySeconds;

    /// <summary>
    /// Negative during the hold, which Smooth clamps to 0; 1 at completion.
    /// </summary>
    double ReturnPhase => (contactAge - ThrustMotion.ImpactHoldSeconds) / ThrustMotion.RecoverySeconds;
    internal float Extension
    {
      get
      {
        float extension = contactAge < 0 ? (float)ThrustMotion.Extension(Phase, hit) :
          releaseExtension * (float)(1 - ThrustMotion.Smooth(ReturnPhase));
        // At bridgeAge 0.06, Smooth(0.5) = 0.5, giving the value midway between bridgeFrom and the
        // new curve.
        return bridgeAge >= 0 && bridgeAge < 0.12f ? bridgeFrom + (extension - bridgeFrom) *
          (float)ThrustMotion.Smooth(bridgeAge / 0.12f) : extension;
      }
    }

    /// <summary>
    /// A carried aim floor holds until the launch point, where the new curve reaches 1 and takes
    /// over. In recovery, aim stays at releaseAim for the first 30% of the return, then eases to 0.
    /// </summary>
    internal float Aim => contactAge < 0 ? Math.Max(Phase < hit * ThrustMotion.LaunchFraction ? chainAim : 0, (float)ThrustMotion.Aim(Phase, hit)) :
      releaseAim * (float)(1 - ThrustMotion.Smooth((ReturnPhase - 0.3) / 0.7));

    internal void Reset(float clipLength, float hitPhase, bool carry = false)
    {
      // Read before any field changes, so a carried reset blends from where the last thrust stood.
      float oldExtension = Extension;
      float oldAim = Aim;
      length = Math.Max(0.1f, clipLength);
      // Hit phase is kept within 0.05–0.9; for example, 1.2 becomes 0.9.
      hit = Math.Max(0.05f, Math.Min(0.9f, hitPhase));
      Phase = 0; sampled = false; contactAge = -1; releaseExtension = releaseAim = 1;
      bridgeFrom = oldExtension; bridgeAge = carry ? 0 : -1; chainAim = carry ? oldAim : 0;
    }

    internal void Step(float dt, float speed, bool valid, float normalized)
    {
      dt = Math.Max(0, Math.Min(0.1f, dt));
      if (bridgeAge >= 0) bridgeAge += dt;
      // After contact, the phase runs from hit to 1 along the smoothed return and the animator is
      // ignored.
      if (contactAge >= 0) { contactAge += dt; Phase = hit + (1 - hit) * (float)ThrustMotion.Smooth(ReturnPhase); return; }
      // Timer increment: dt 0.02, speed 1, length 0.6 gives about 0.0333.
      float fallback = dt * Math.Max(0.1f, Math.Min(4, speed)) / length;
      if (valid && normalized >= 0 && normalized <= 1 && (sampled || normalized <= 0.35f))
      {
        sampled = true;
        // Never moves backwards and is capped at 1.5× the timer step, so with the example above a
        // jump from 0.1 to 0.3 advances only 0.05; when the animator time is not usable, the timer
        // alone advances, stopping at 1.
        Phase += Math.Max(0, Math.Min(normalized - Phase, fallback * 1.5f));
      }
      else Phase = Math.Min(1, Phase + fallback);
    }

    internal void Impact()
    {
      // Snaps to the hit phase at full reach and starts the hold, dropping any bridge or carried
      // aim.
      Phase = hit; contactAge = 0; releaseExtension = releaseAim = 1; bridgeAge = -1; chainAim = 0;
    }

    internal void Release()
    {
      // Ignored once contact has begun; otherwise the current extension and aim become the
      // starting values of the return.
      if (contactAge >= 0) return;
      releaseExtension = Extension;
      releaseAim = Aim;
      contactAge = (float)ThrustMotion.ImpactHoldSeconds; bridgeAge = -1; chainAim = 0;
    }
  }

  internal static class ThrustMotion
  {
    internal const float HandTravel = 0.24f;
    internal const float ShoulderTravel = 0.08f;
    internal const float ReadyOutset = 0.165f;
    internal const float HandRise = 0.03f;
    internal const float WristFlexLimit = 12f;
    internal const float PitchDegrees = 82f;
    internal const double Pullback = 0.4;
    internal const double LaunchFraction = 0.55;
    internal const double ImpactHoldSeconds = 0.035;
    internal const double RecoverySeconds = 0.24;

    internal static double Extension(double progress, double hit)
    {
      hit = Math.Max(0.05, Math.Min(0.9, hit));
      if (progress <= 0 || progress >= 1) return 0;
      // With hit 0.5, the pullback bottoms at −0.4 at progress 0.275 and reaches 1 at 0.5. The
      // hold lasts min(0.065, 0.09) = 0.065, after which the curve falls to 0 at progress 1.
      double peak = hit * LaunchFraction;
      if (progress < peak) return -Pullback * Smooth(progress / peak);
      if (progress < hit)
      {
        double launch = (progress - peak) / (hit - peak);
        return -Pullback + (1 + Pullback) * Smooth(launch);
      }
      double hold = Math.Min(0.065, (1 - hit) * 0.18);
      return progress <= hit + hold ? 1 : 1 - Smooth((progress - hit - hold) / (1 - hit - hold));
    }

    internal static double Aim(double progress, double hit)
    {
      if (progress <= 0 || progress >= 1) return 0;
      hit = Math.Max(0.05, Math.Min(0.9, hit));
      // Rises only during the pullback, reaching 1 at the launch point and staying there through
      // the hold.
      if (progress < hit * LaunchFraction) return Smooth(progress / (hit * LaunchFraction));
      double hold = Math.Min(0.065, (1 - hit) * 0.18);
      if (progress <= hit + hold) return 1;
      return 1 - Smooth((progress - hit - hold) / (1 - hit - hold));
    }

    internal static double ContactExtension(double progress, double hit, double impactAge)
    {
      // Holds full reach for the first ImpactHoldSeconds after impact, then follows the phase
      // curve.
      return impactAge >= 0 && impactAge < ImpactHoldSeconds ? 1 : Extension(progress, hit);
    }

    internal static double Smooth(double t)
    {
      t = Math.Max(0, Math.Min(1, t));
      // Quintic smootherstep on t clamped to [0, 1]: zero slope and curvature at both ends, and
      // Smooth(0.5) = 0.5.
      return t * t * t * (t * (t * 6 - 15) + 10);
    }

    internal static void Solve(double upper, double lower, double distance,
      out double reach, out double along, out double bend)
    {
      // Clamps the distance so a triangle exists. With upper 0.3, lower 0.3 and distance 0.4,
      // along = 0.16 / 0.8 = 0.2 and bend = √(0.09 − 0.04) ≈ 0.224.
      reach = Math.Max(Math.Abs(upper - lower) + 0.0001, Math.Min(upper + lower - 0.0001, distance));
      along = (upper * upper - lower * lower + reach * reach) / (2 * reach);
      bend = Math.Sqrt(Math.Max(0, upper * upper - along * along));
    }
  }
}
