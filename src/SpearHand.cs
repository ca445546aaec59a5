/*
 * Builds and aims the spear-holding hand. SpearGrip.Calibrate writes a grip into the right hand's
 * finger muscles through the humanoid avatar and records the resulting wrist and finger rotations
 * and a palm sign. It then restores every transform under the animator. SpearGripGeometry turns
 * thumb and palm directions into ready and thrust shaft axes and socket rotations. SpearLane
 * shifts an arm's thrust target along root x until the spear socket clears the shield edge, and
 * SpearTip flips the shaft axis for listed prefabs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldTactics
{
  /// <summary>Complete authored grip, not a whole hand rotated against its shaft.</summary>
  internal sealed class SpearGrip
  {
    /// <summary>
    /// Captured while the grip pose is applied, not from the animated hand.
    /// </summary>
    internal Quaternion NeutralWrist;
    /// <summary>
    /// Finger bones under the hand mapped to their local rotations in the grip pose.
    /// </summary>
    internal readonly Dictionary<Transform, Quaternion> Fingers = new();
    /// <summary>
    /// Hand-local palm direction, either +z or −z; stays +z unless Index1 and Index3 give a clear z
    /// sign.
    /// </summary>
    internal Vector3 Palm;

    internal static SpearGrip Calibrate(Animator animator, Transform hand, Transform[] fingers)
    {
      if (!animator.isHuman || !animator.avatar || !animator.avatar.isValid) return null;
      // Every transform under the animator, inactive ones included, is snapshotted so the finally
      // block can undo the pose whether calibration returns a grip, returns null or throws.
      var transforms = animator.GetComponentsInChildren<Transform>(true);
      var localPosition = new Vector3[transforms.Length];
      var localRotation = new Quaternion[transforms.Length];
      var localScale = new Vector3[transforms.Length];
      for (int index = 0; index < transforms.Length; index++)
      {
        localPosition[index] = transforms[index].localPosition;
        localRotation[index] = transforms[index].localRotation;
        localScale[index] = transforms[index].localScale;
      }
      try
      {
        using var handler = new HumanPoseHandler(animator.avatar, animator.transform);
        var pose = new HumanPose { muscles = new float[HumanTrait.MuscleCount] };
        handler.GetHumanPose(ref pose);
        string[] names = HumanTrait.MuscleName;
        int authored = 0;
        // Only muscles whose names start with Right are changed. Finger Spread muscles go to 0,
        // thumb muscles to −0.35 and other finger muscles to −0.75. Hand Down-Up and In-Out
        // muscles go to 0, and other hand muscles keep their sampled values.
        for (int index = 0; index < names.Length; index++)
        {
          string name = names[index];
          if (!name.StartsWith("Right", StringComparison.Ordinal)) continue;
          bool finger = name.Contains("Thumb") || name.Contains("Index") || name.Contains("Middle") ||
            name.Contains("Ring") || name.Contains("Little") || name.Contains("Pinky");
          if (finger || name.Contains("Hand"))
          {
            if (finger)
            {
              pose.muscles[index] = name.Contains("Spread") ? 0f :
                name.Contains("Thumb") ? -0.35f : -0.75f;
              authored++;
            }
            else if (name.Contains("Down-Up") || name.Contains("In-Out")) pose.muscles[index] = 0f;
          }
        }
        // Fewer than 12 matched finger muscles returns null before SetHumanPose, so the skeleton
        // is never written in that case.
        if (authored < 12) return null;
        handler.SetHumanPose(ref pose);

        // Read after SetHumanPose, so the rotations recorded are the grip rather than the current
        // animation.
        var grip = new SpearGrip { NeutralWrist = hand.localRotation, Palm = Vector3.forward };
        Transform index1 = null, index3 = null;
        foreach (var finger in fingers)
        {
          if (!finger.IsChildOf(hand)) continue;
          grip.Fingers[finger] = finger.localRotation;
          if (finger.name.EndsWith("Index1", StringComparison.Ordinal)) index1 = finger;
          if (finger.name.EndsWith("Index3", StringComparison.Ordinal)) index3 = finger;
        }
        if (index1 && index3)
        {
          // Hand-space direction from the first to the third index joint; its z sign picks Palm.
          // For example, at.z = −0.02 gives Palm = −z, and |z| ≤ 1e-5 keeps +z.
          var at = hand.InverseTransformDirection(index3.position - index1.position);
          if (Mathf.Abs(at.z) > 1e-5f) grip.Palm = Vector3.forward * Mathf.Sign(at.z);
        }
        return grip;
      }
      finally
      {
        for (int index = 0; index < transforms.Length; index++)
        {
          transforms[index].localPosition = localPosition[index];
          transforms[index].localRotation = localRotation[index];
          transforms[index].localScale = localScale[index];
        }
      }
    }
  }

  internal static class SpearGripGeometry
  {
    /// <summary>
    /// Dot below zero means head and thumb side face opposite half-spaces; a perpendicular head
    /// counts as not reversed.
    /// </summary>
    internal static bool Reverse(Vector3 headInHand, Vector3 thumbSide) =>
      Vector3.Dot(headInHand, thumbSide) < 0f;

    /// <summary>
    /// Flattens the thumb side to horizontal, removes its palm component, then tilts it 15° up: a
    /// unit inward vector already perpendicular to the palm gives about 0.966·inward + 0.259·up. If
    /// nothing is left after projection, the result is straight up.
    /// </summary>
    internal static Vector3 UnderhandAxis(Vector3 thumbSide, Vector3 palm)
    {
      var inward = Vector3.ProjectOnPlane(thumbSide, Vector3.up);
      var axis = Vector3.ProjectOnPlane(inward, palm);
      axis = axis.normalized * Mathf.Cos(15f * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(15f * Mathf.Deg2Rad);
      return axis.normalized;
    }

    /// <summary>
    /// Pitches the horizontal part of the ready axis up by 15° at aim 0, easing to 45° at aim 1;
    /// aim 0.5 gives Smooth 0.5 and so 30°.
    /// </summary>
    internal static Vector3 ThrustAxis(Vector3 readyAxis, float aim)
    {
      double angle = (15 + 30 * ThrustMotion.Smooth(aim)) * Math.PI / 180;
      var forward = Vector3.ProjectOnPlane(readyAxis, Vector3.up);
      return (forward.normalized * (float)Math.Cos(angle) + Vector3.up * (float)Math.Sin(angle)).normalized;
    }

    /// <summary>
    /// Conjugation by mountInHand re-expresses the swing from readyAxis to activeAxis in the
    /// mount's own frame.
    /// </summary>
    internal static Quaternion AtSocket(Vector3 readyAxis, Vector3 activeAxis, Quaternion mountInHand) =>
      Quaternion.Inverse(mountInHand) * Quaternion.FromToRotation(readyAxis, activeAxis) * mountInHand;

    internal static Quaternion ReverseAtSocket(Vector3 shaftInSocket, Vector3 handLongInSocket)
    {
      // A half turn about the hand's long axis, taken perpendicular to the shaft, reverses the
      // shaft end for end. When that projection is degenerate and normalizes to zero, the shaft
      // crossed with right serves instead, or with up when the shaft lies mostly along x.
      var normal = Vector3.ProjectOnPlane(handLongInSocket, shaftInSocket).normalized;
      if (normal.sqrMagnitude < 0.01f)
        normal = Vector3.Cross(shaftInSocket, Mathf.Abs(shaftInSocket.x) < 0.8f ? Vector3.right : Vector3.up).normalized;
      return Quaternion.AngleAxis(180f, normal);
    }
  }

  internal static class SpearLane
  {
    internal const float Clearance = 0.045f;

    /// <summary>
    /// Eases from 0 to 1 over the first 0.3 of aim; aim 0.15 gives 0.5.
    /// </summary>
    internal static float Opening(float aim) => (float)ThrustMotion.Smooth(aim / 0.3f);

    /// <summary>Signed socket-to-guard distance.</summary>
    internal static float Gap(Vector3 socket, Vector3 shaft, float edge, float back, float front)
    {
      // Follows the shaft from the socket to the planes z = back and z = front and subtracts edge
      // from the smaller x found there. For example, socket x 0.1 at z 0, shaft (−0.2, _, 1), back
      // 0.2, front 0.4: a = 0.06, b = 0.02, so Gap = 0.02 − edge.
      if (Mathf.Abs(shaft.z) < 0.001f) return socket.x - edge;
      float a = socket.x + shaft.x * ((back - socket.z) / shaft.z);
      float b = socket.x + shaft.x * ((front - socket.z) / shaft.z);
      return Mathf.Min(a, b) - edge;
    }

    internal static void Solve(GuardArm arm, Transform root, Vector3 target, Vector3 aim,
      Vector3 shaftInHand, Vector3 socketInHand, float shieldEdge, float opening, float dt,
      float shieldBack = 0.2f, float shieldFront = 0.4f)
    {
      // The first solve uses the requested target. Each of up to three passes then measures the
      // posed socket's gap, moves target.x by the shortfall times opening and solves again,
      // stopping early below 0.0001. Opening 0 never moves the target.
      arm.Thrust(root, target, aim, shaftInHand, dt, -Vector3.right);
      for (int attempt = 0; attempt < 3; attempt++)
      {
        var socket = root.InverseTransformPoint(arm.Hand.TransformPoint(socketInHand));
        var shaft = root.InverseTransformDirection(arm.Hand.rotation * shaftInHand).normalized;
        // For example, a gap of 0.015 at opening 1 gives a push of 0.045 − 0.015 = 0.03.
        float push = Mathf.Max(0f, Clearance - Gap(socket, shaft, shieldEdge, shieldBack, shieldFront)) * opening;
        if (push < 0.0001f) break;
        target.x += push;
        arm.Thrust(root, target, aim, shaftInHand, dt, -Vector3.right);
      }
    }
  }

  internal static class SpearTip
  {
    /// <summary>
    /// Exact, case-sensitive prefab names whose tip axis is expected along the weapon's −z.
    /// </summary>
    private static readonly HashSet<string> NegativeZ = new(StringComparer.Ordinal)
    {
      "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace",
      "SpearGold", "SpearGold_BloodLightning", "SpearGold_FrostFire", "SpearSplitner",
      "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature"
    };

    /// <summary>
    /// −1 for a listed prefab, 0 for null or any other name; never +1.
    /// </summary>
    internal static int KnownSign(string prefab) => prefab != null && NegativeZ.Contains(prefab) ? -1 : 0;

    internal static Vector3 CalibratedAxis(string prefab, Vector3 axisInWeapon)
    {
      int sign = KnownSign(prefab);
      // Flips only a listed prefab's axis that lies mostly along z (|z| > 0.7) on the +z side: (0,
      // 0.1, 0.9) becomes (0, −0.1, −0.9), while (0.8, 0, 0.6) is kept.
      return sign != 0 && Mathf.Abs(axisInWeapon.z) > 0.7f && axisInWeapon.z * sign < 0f ? -axisInWeapon : axisInWeapon;
    }
  }
}
