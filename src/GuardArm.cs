/*
 * Poses a three-bone arm from upper, lower and hand transforms. Capture records each bone's
 * rotation relative to a root and the hand and elbow positions in root space; Pin and Thrust both
 * start with Reset to those captured rotations, so Capture must run first. Pin holds the hand at
 * its captured point, while Thrust clamps a root-space target into reach, gets elbow placement
 * from Geometry and chooses how far to turn the elbow around the shoulder-to-wrist line so the
 * held shaft points along the aim. After SetGrip a closed-form pick in Calibrated is used,
 * otherwise a sampled search; each remembers its last choice to damp jumps between calls.
 */
using System;
using UnityEngine;

namespace ShieldTactics;

internal sealed class GuardArm
{
    internal readonly Transform Upper;
    internal readonly Transform Lower;
    internal readonly Transform Hand;
    /// <summary>
    /// Bone rotations relative to the root, recorded by Capture and reapplied by Reset.
    /// </summary>
    private Quaternion upperFrame;
    private Quaternion lowerFrame;
    private Quaternion handFrame;
    /// <summary>
    /// Hand local rotation taken as the neutral grip: the SetGrip value once calibrated, else the
    /// rotation seen at Capture.
    /// </summary>
    private Quaternion wristGrip;
    /// <summary>
    /// Root-space hand and elbow positions from Capture; Pin aims back at handPoint and Geometry
    /// bends the elbow toward elbowPoint's side.
    /// </summary>
    private Vector3 handPoint;
    private Vector3 elbowPoint;
    /// <summary>
    /// Last chosen pole turn and forearm roll in degrees from the sampled search, used while
    /// hasPole is set to penalize and limit jumps.
    /// </summary>
    private float previousPole;
    private float previousRoll;
    private bool hasPole;
    /// <summary>
    /// Set only by SetGrip and never cleared here; once true, Thrust always goes through
    /// Calibrated.
    /// </summary>
    private bool calibratedGrip;
    private Quaternion neutralWrist;
    private Vector3 palmInHand;
    /// <summary>
    /// Root-space elbow from the last Calibrated call, so continuity still holds after the root
    /// moves.
    /// </summary>
    private Vector3 previousElbow;

    internal void SetGrip(Quaternion neutral, Vector3 palm)
    {
        neutralWrist = neutral;
        palmInHand = palm;
        calibratedGrip = true;
    }

    internal GuardArm(Transform upper, Transform lower, Transform hand)
    {
        Upper = upper;
        Lower = lower;
        Hand = hand;
    }

    internal Vector3 HandPoint => handPoint;

    internal void Capture(Transform root)
    {
        Quaternion inverse = Quaternion.Inverse(root.rotation);
        upperFrame = inverse * Upper.rotation;
        lowerFrame = inverse * Lower.rotation;
        handFrame = inverse * Hand.rotation;
        // Read at Capture, so SetGrip must precede Capture to take effect.
        wristGrip = calibratedGrip ? neutralWrist : Hand.localRotation;
        handPoint = root.InverseTransformPoint(Hand.position);
        elbowPoint = root.InverseTransformPoint(Lower.position);
        // The next solve starts without smoothing against earlier frames.
        hasPole = false;
    }

    internal void Reset(Transform root)
    {
        // Composing with the current root rotation makes the captured pose follow the character as
        // it turns.
        Upper.rotation = root.rotation * upperFrame;
        Lower.rotation = root.rotation * lowerFrame;
        Hand.rotation = root.rotation * handFrame;
    }

    internal Vector3 GuardPoint(Transform root)
    {
        Vector3 local = root.InverseTransformPoint(Upper.position);
        // Fixed root-space offsets from the shoulder; a shoulder at (0.2, 1.4, 0) yields (0.365,
        // 1.16, 0.12).
        return new Vector3(local.x + ThrustMotion.ReadyOutset, local.y - 0.24f, local.z + 0.12f);
    }

    private void Geometry(Transform root, Vector3 target, out Vector3 direction, out Vector3 pole,
        out Vector3 wrist, out float along, out float bend)
    {
        Vector3 toTarget = target - Upper.position;
        // Falls back to root.forward when the target lies within 0.001 of the shoulder, where
        // normalizing would be unstable.
        direction = toTarget.sqrMagnitude > 1E-6f ? toTarget.normalized : root.forward;
        float reach = Vector3.Distance(Upper.position, Lower.position) +
            Vector3.Distance(Lower.position, Hand.position);
        double wristDistance, elbowAlong, elbowOffset;
        // Target distance is capped at 97.5% of the bone sum, so bones of 0.3 and 0.28 allow at
        // most 0.5655; the outputs are read as wrist distance along direction, elbow projection
        // along it, and elbow offset from that line.
        ThrustMotion.Solve(Vector3.Distance(Upper.position, Lower.position),
            Vector3.Distance(Lower.position, Hand.position), Mathf.Min(toTarget.magnitude, reach * 0.975f),
            out wristDistance, out elbowAlong, out elbowOffset);
        along = (float)elbowAlong;
        bend = (float)elbowOffset;
        wrist = Upper.position + direction * (float)wristDistance;
        // Pole is the captured elbow's offset perpendicular to the reach line, keeping the bend on
        // its captured side; when that offset vanishes, a fixed root-right-and-down mix is used
        // instead.
        pole = Vector3.ProjectOnPlane(root.TransformPoint(elbowPoint) - Upper.position, direction).normalized;
        if (pole.sqrMagnitude < 0.01f)
            pole = Vector3.ProjectOnPlane(root.right - root.up * 0.4f, direction).normalized;
    }

    internal void Pin(Transform root)
    {
        Reset(root);
        Vector3 direction, pole, wrist;
        float along, bend;
        Geometry(root, root.TransformPoint(handPoint), out direction, out pole, out wrist, out along, out bend);
        // Upper must be swung before Lower, since swinging Upper moves Lower.position and
        // Hand.position used in the next step.
        Vector3 elbow = Upper.position + direction * along + pole * bend;
        Upper.rotation = Quaternion.FromToRotation(Lower.position - Upper.position, elbow - Upper.position) *
            Upper.rotation;
        Lower.rotation = Quaternion.FromToRotation(Hand.position - Lower.position, wrist - Lower.position) *
            Lower.rotation;
        // Hand orientation returns to its captured frame, undoing the tilt carried in from the
        // swings.
        Hand.rotation = root.rotation * handFrame;
    }

    internal void Thrust(Transform root, Vector3 targetLocal, Vector3 aimLocal, Vector3 shaftInHand,
        float deltaTime = 1f / 60f, Vector3? palmLocal = null)
    {
        // Base rotations must be the captured ones, not last call's result, or corrections would
        // compound every frame.
        Reset(root);
        Vector3 rootShoulder = root.InverseTransformPoint(Upper.position);
        float upperBone = Vector3.Distance(rootShoulder, root.InverseTransformPoint(Lower.position));
        float lowerBone = Vector3.Distance(root.InverseTransformPoint(Lower.position),
            root.InverseTransformPoint(Hand.position));
        float reach = (upperBone + lowerBone) * 0.965f;
        float vertical = targetLocal.y - rootShoulder.y;
        // Clamps the target into a sphere of reduced reach around the shoulder, x first, then z
        // from what remains; with reach 0.5, vertical 0.3 and lateral 0.2, lateral reach is 0.4 and
        // forward reach about 0.346. Height is not clamped.
        float lateralReach = Mathf.Sqrt(Mathf.Max(0f, reach * reach - vertical * vertical));
        targetLocal.x = Mathf.Clamp(targetLocal.x, rootShoulder.x - lateralReach, rootShoulder.x + lateralReach);
        float lateral = targetLocal.x - rootShoulder.x;
        float forwardReach = Mathf.Sqrt(Mathf.Max(0f, reach * reach - lateral * lateral - vertical * vertical));
        targetLocal.z = Mathf.Clamp(targetLocal.z, rootShoulder.z - forwardReach, rootShoulder.z + forwardReach);
        Vector3 localDirection, localPole, localWrist;
        float localAlong, localBend;
        Geometry(root, root.TransformPoint(targetLocal), out localDirection, out localPole,
            out localWrist, out localAlong, out localBend);
        Vector3 shoulder = Upper.position;
        Vector3 baseElbow = Lower.position;
        Vector3 baseWrist = Hand.position;
        Quaternion baseUpper = Upper.rotation;
        Quaternion baseLower = Lower.rotation;
        Vector3 aim = root.TransformDirection(aimLocal).normalized;

        if (calibratedGrip)
        {
            Calibrated(root, localDirection, localPole, localWrist, localAlong, localBend, aim, shaftInHand,
                palmLocal.HasValue ? root.TransformDirection(palmLocal.Value) : -root.right,
                shoulder, baseElbow, baseWrist, baseUpper, baseLower);
            return;
        }

        Quaternion chosenUpper = baseUpper;
        Quaternion chosenLower = baseLower;
        Quaternion chosenGrip = wristGrip;
        float bestScore = float.PositiveInfinity;
        float bestAngle = 0f;
        float bestRoll = 0f;
        // Degrees allowed per call: 720 per second times the clamped frame time, so 1/60 s gives
        // 12 degrees and the range is 0.72 to 36.
        float maxStep = Mathf.Clamp(deltaTime, 0.001f, 0.05f) * 720f;
        // Roll stays unlimited during the search and is limited only in the final re-evaluation.
        bool limitStep = false;

        float Evaluate(float degrees, bool keep)
        {
            // Turns the pole about the reach line by the candidate angle, placing the elbow on its
            // circle.
            Vector3 candidatePole = Quaternion.AngleAxis(degrees, localDirection) * localPole;
            Vector3 elbow = shoulder + localDirection * localAlong + candidatePole * localBend;
            Quaternion swingShoulder = Quaternion.FromToRotation(baseElbow - shoulder, elbow - shoulder);
            Quaternion upper = swingShoulder * baseUpper;
            Quaternion swingElbow = Quaternion.FromToRotation(swingShoulder * (baseWrist - baseElbow),
                localWrist - elbow);
            Quaternion lower = swingElbow * swingShoulder * baseLower;
            Vector3 axis = (localWrist - elbow).normalized;
            Vector3 direction = lower * wristGrip * shaftInHand;
            Vector3 currentPerp = Vector3.ProjectOnPlane(direction, axis);
            Vector3 targetPerp = Vector3.ProjectOnPlane(aim, axis);
            // Roll about the forearm that best lines the shaft's sideways part up with the aim,
            // clamped to ±170 degrees.
            float roll = currentPerp.sqrMagnitude > 1E-6f && targetPerp.sqrMagnitude > 1E-6f
                ? Vector3.SignedAngle(currentPerp, targetPerp, axis) : 0;
            roll = Mathf.Clamp(roll, -170f, 170f);
            if (hasPole && limitStep)
            {
                // Wraps the roll change into -180..180 before limiting it, so crossing the seam is
                // not read as a large jump.
                float delta = (roll - previousRoll) % 360f;
                if (delta > 180f) delta -= 360f;
                if (delta < -180f) delta += 360f;
                roll = previousRoll + Mathf.Clamp(delta, -maxStep, maxStep);
            }
            lower = Quaternion.AngleAxis(roll, axis) * lower;
            direction = lower * wristGrip * shaftInHand;
            Vector3 flickAxis = Vector3.ProjectOnPlane(Vector3.Cross(direction, aim), axis).normalized;
            // Residual misalignment is removed by tilting the hand up to 12 degrees about an axis
            // across the forearm; grip is expressed relative to the lower bone and later written
            // to Hand.localRotation.
            float arc = Mathf.Min(ThrustMotion.WristFlexLimit, Mathf.Acos(Mathf.Clamp(Vector3.Dot(direction.normalized, aim), -1f, 1f)) *
                Mathf.Rad2Deg);
            Quaternion snap = flickAxis.sqrMagnitude > 0.01f
                ? Quaternion.AngleAxis(arc, flickAxis) : Quaternion.identity;
            Quaternion grip = Quaternion.Inverse(lower) * snap * lower * wristGrip;
            direction = lower * grip * shaftInHand;
            float alignment = 1f - Mathf.Clamp(Vector3.Dot(direction.normalized, aim), -1f, 1f);
            float turn = degrees % 360f;
            if (turn > 180f) turn -= 360f;
            if (turn < -180f) turn += 360f;
            float angle = turn * Mathf.Deg2Rad;
            float lift = Mathf.Max(0, Vector3.Dot(elbow - shoulder, root.up));
            // Shaft misalignment dominates, while an elbow raised above the shoulder is costly:
            // 0.05 up costs 0.5, about as much as a 20-degree shaft miss.
            float score = alignment * 8f + angle * angle * 0.025f + roll * roll * 0.000001f + arc * arc * 0.00001f +
                lift * 10f;
            if (calibratedGrip && palmLocal.HasValue)
            {
                Vector3 palm = root.InverseTransformDirection(lower * grip * palmInHand).normalized;
                score += (1f - Mathf.Clamp(Vector3.Dot(palm, palmLocal.Value.normalized), -1f, 1f)) * 0.3f;
            }
            if (hasPole)
            {
                // Shortest angular distance to the previous pole, squared, discourages flipping
                // sides between frames.
                float sweep = Mathf.Abs((degrees - previousPole) % 360f);
                sweep = Mathf.Min(sweep, 360f - sweep) * Mathf.Deg2Rad;
                score += sweep * sweep * 0.01f;
            }
            // The refinement probes pass keep false so they only compare scores without replacing
            // the best pose.
            if (keep && score < bestScore)
            {
                bestScore = score;
                bestAngle = degrees;
                bestRoll = roll;
                chosenUpper = upper;
                chosenLower = lower;
                chosenGrip = grip;
            }
            return score;
        }

        const float from = -180f;
        const float to = 180f;
        // A coarse pass samples every 3 degrees over the full turn, then the endpoint again.
        for (float degree = from; degree <= to; degree += 3f) Evaluate(degree, true);
        Evaluate(to, true);
        float low = Mathf.Max(from, bestAngle - 3f);
        float high = Mathf.Min(to, bestAngle + 3f);
        // A ternary search within ±3 degrees of the best sample; 12 rounds shrink the 6-degree
        // window by (2/3)^12 to about 0.05 degrees, assuming a single minimum there.
        for (int step = 0; step < 12; step++)
        {
            float first = low + (high - low) / 3f;
            float second = high - (high - low) / 3f;
            if (Evaluate(first, false) < Evaluate(second, false)) high = second;
            else low = first;
        }
        // The refined midpoint is kept only if it beats the coarse best.
        Evaluate((low + high) * 0.5f, true);
        if (hasPole)
        {
            float delta = (bestAngle - previousPole) % 360f;
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;
            float clamped = previousPole + Mathf.Clamp(delta, -maxStep, maxStep);
            limitStep = true;
            // Resetting the best score forces the step-limited angle to be adopted whatever it
            // scores, so the pole moves at most maxStep per call.
            bestScore = float.PositiveInfinity;
            Evaluate(clamped, true);
        }

        Upper.rotation = chosenUpper;
        Lower.rotation = chosenLower;
        Hand.localRotation = chosenGrip;
        // After a limited step, bestAngle already holds the clamped angle.
        previousPole = bestAngle;
        previousRoll = bestRoll;
        hasPole = true;
    }

    private void Calibrated(Transform root, Vector3 localDirection, Vector3 localPole, Vector3 localWrist,
        float localAlong, float localBend, Vector3 aim, Vector3 shaftInHand, Vector3 palm,
        Vector3 shoulder, Vector3 baseElbow, Vector3 baseWrist, Quaternion baseUpper, Quaternion baseLower)
    {
        // The elbow lies on a circle around center in the plane of localPole and axial, with
        // radius localBend.
        Vector3 axial = Vector3.Cross(localDirection, localPole).normalized;
        Vector3 center = shoulder + localDirection * localAlong;
        Vector3 localHand = Quaternion.Inverse(baseLower) * (baseWrist - baseElbow).normalized;
        // Cosine between the neutral shaft and the forearm in the lower bone's frame.
        float neutralHand = Vector3.Dot((wristGrip * shaftInHand).normalized, localHand);
        float forearm = Vector3.Distance(baseWrist, baseElbow);
        float poleCoordinate = Vector3.Dot(aim, localPole) * localBend;
        float axialCoordinate = Vector3.Dot(aim, axial) * localBend;
        // Solving radius·cos(angle − phase) = poleOffset makes the forearm meet the aim at the
        // same angle the shaft does, so a roll about the forearm can line them up; an unreachable
        // ratio is clamped to the nearest angle.
        float poleOffset = Vector3.Dot(aim, localWrist - center) - forearm * neutralHand;
        float radius = Mathf.Sqrt(poleCoordinate * poleCoordinate + axialCoordinate * axialCoordinate);
        float phase = (float)Math.Atan2(axialCoordinate, poleCoordinate);
        float offset = radius > 1E-5f ? Mathf.Acos(Mathf.Clamp(poleOffset / radius, -1f, 1f)) : 0f;
        float bestScore = float.PositiveInfinity;
        Quaternion chosenUpper = baseUpper;
        Quaternion chosenLower = baseLower;
        Quaternion chosenGrip = wristGrip;
        Vector3 chosenElbow = baseElbow;
        // The two mirror solutions are scored and the cheaper one is kept.
        foreach (float angle in new[] { phase - offset, phase + offset })
        {
            Vector3 elbow = center + (localPole * (float)Math.Cos(angle) +
                axial * (float)Math.Sin(angle)) * localBend;
            Quaternion swingShoulder = Quaternion.FromToRotation(baseElbow - shoulder, elbow - shoulder);
            Quaternion upper = swingShoulder * baseUpper;
            Quaternion swingElbow = Quaternion.FromToRotation(swingShoulder * (baseWrist - baseElbow),
                localWrist - elbow);
            Quaternion lower = swingElbow * swingShoulder * baseLower;
            Vector3 axis = (localWrist - elbow).normalized;
            Vector3 direction = lower * wristGrip * shaftInHand;
            Vector3 twist = Vector3.ProjectOnPlane(direction, axis);
            Vector3 targetTwist = Vector3.ProjectOnPlane(aim, axis);
            // Unlike the sampled search, this roll is neither clamped nor rate-limited.
            lower = Quaternion.AngleAxis(Vector3.SignedAngle(twist, targetTwist, axis), axis) * lower;
            direction = lower * wristGrip * shaftInHand;
            Vector3 flick = Vector3.ProjectOnPlane(Vector3.Cross(direction, aim), axis).normalized;
            float miss = Mathf.Min(ThrustMotion.WristFlexLimit, Mathf.Acos(Mathf.Clamp(Vector3.Dot(direction.normalized, aim),
                -1f, 1f)) * Mathf.Rad2Deg);
            Quaternion snap = flick.sqrMagnitude > 0.01f ? Quaternion.AngleAxis(miss, flick) : Quaternion.identity;
            Quaternion gripSnap = Quaternion.Inverse(lower) * snap * lower * wristGrip;
            float radialAngle = 1f - Vector3.Dot((lower * gripSnap * shaftInHand).normalized, aim);
            float gripTwist = 1f - Vector3.Dot((lower * gripSnap * palmInHand).normalized, palm.normalized);
            float score = radialAngle * 16f + gripTwist * 0.5f +
                Mathf.Max(0, Vector3.Dot(elbow - shoulder, root.up)) * 0.2f;
            // Distance to the previous elbow keeps the choice steady between calls; on the first
            // call nearness to the captured elbow decides instead.
            if (hasPole) score += (elbow - root.TransformPoint(previousElbow)).sqrMagnitude * 8f;
            else score += (elbow - baseElbow).sqrMagnitude;
            if (score < bestScore)
            {
                bestScore = score;
                chosenUpper = upper;
                chosenLower = lower;
                chosenGrip = gripSnap;
                chosenElbow = elbow;
            }
        }
        Upper.rotation = chosenUpper;
        Lower.rotation = chosenLower;
        Hand.localRotation = chosenGrip;
        previousElbow = root.InverseTransformPoint(chosenElbow);
        hasPole = true;
    }
}
