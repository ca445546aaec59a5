/*
 * Runs a shield bash for the local player and mirrors it on nearby players. Each frame,
 * BashUpdatePatch calls Tick, which starts a bash on a key press when CanStart allows, advances
 * the shared Local motion and calls Hit once as its time crosses the hit point. Hit gathers
 * enemies within range, arc, height and line of sight, sorts them nearest first and damages up to
 * a cap. Started bumps a counter on the player's ZDO, and BashNet.TickRemotes watches that counter
 * on other players to start their own Motion. BashPose then bends the spine, chest and left arm
 * from each Motion's time, in Update or LateUpdate depending on the animator's update mode.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.Bashing
{
    /// <summary>
    /// All bash state is static: one cooldown stamp, one broken flag and one Local motion, so only
    /// the local player is driven here.
    /// </summary>
    internal static class Bash
    {
        /// <summary>
        /// Seconds after a start during which primary attacks stay blocked, so the press that began
        /// a bash through StartAttack cannot also swing.
        /// </summary>
        private const float SuppressTime = 0.5f;

        // Bir hata olursa vurus gitsin, oyun sarsilmasin: hatadan sonra bash kapanir.
        private static bool _broken;

        private static bool On { get { return !_broken && Plugin.BashEnabled.Value && !Plugin.ShieldBashLoaded; } }

        /// <summary>
        /// Returns the left-hand item only when it is a shield, otherwise null; Hit and CanStart
        /// treat null as no bash.
        /// </summary>
        public static ItemDrop.ItemData Shield(Player p)
        {
            var li = GuardCombat.LeftItem(p);
            return li != null && li.m_shared != null && li.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? li : null;
        }

        private static bool CanStart(Player p)
        {
            // _lastStart begins at -999, so the cooldown never holds back the first bash.
            if (Time.time - _lastStart < Plugin.BashCooldown.Value) return false;
            if (p.IsDead() || !Safe.Bool(p, "TakeInput", true)) return false;
            if (!p.IsBlocking()) return false;
            if (p.InAttack() || p.InDodge() || p.IsStaggering() || Safe.Bool(p, "IsKnockedBack")) return false;
            if (Shield(p) == null) return false;
            // Matching right and left items refuse a bash only while Plugin.Enabled is on.
            if (GuardCombat.Matches(GuardCombat.RightItem(p), GuardCombat.LeftItem(p)) && Plugin.Enabled.Value) return false;
            if (ShieldClash.ClashModule.Reserved(p)) return false;
            // Stamina is checked last; Begin then spends the same BashStamina amount.
            return Safe.Get(p, "HaveStamina", true, Plugin.BashStamina.Value);
        }

        private static void Begin(Player p)
        {
            // Stamina is spent and the cooldown stamped before the motion starts; Started then
            // raises the network counter so other clients replay the arm motion.
            Safe.Call(p, "UseStamina", Plugin.BashStamina.Value);
            _lastStart = Time.time;
            Local.Start(Motion.BashHit, Motion.BashDuration);
            BashNet.Started();
        }

        public static void Tick(Player p)
        {
            if (!On) { Local.Stop(); return; }
            try
            {
                // The key is only read while no motion runs, so pressing it mid-swing cannot
                // restart a bash.
                if (!Local.Active && ZInput.GetKeyDown(Plugin.BashKey.Value, false) && CanStart(p)) Begin(p);
                if (!Local.Active) return;
                float before = Local.T;
                Local.Advance(Time.deltaTime);
                // Hit fires on the frame T crosses Hit; with Hit 0.3, a step from 0.28 to 0.31
                // calls it once, and later frames already past 0.3 do not call it again.
                if (before < Local.Hit && Local.T >= Local.Hit) Hit(p);
            }
            catch (Exception e) { Break(e); }
        }

        // Vanilla saldiriyi yalnizca biz hazirsak/basladiysak kes.
        public static bool BlockVanillaAttack(Humanoid h, bool secondary)
        {
            if (!On) return false;
            var p = h as Player;
            // Only the local player's primary attack is intercepted.
            if (p == null || p != Player.m_localPlayer || secondary) return false;
            if (Plugin.BashKey.Value != KeyCode.Mouse0) return false;   // vanilla tusu sol fare
            try
            {
                if (Time.time - _lastStart < SuppressTime) return true;   // zaten basladi, yine kesilsin
                // If a bash can start here, it starts and the vanilla swing is cancelled;
                // otherwise the attack goes ahead unchanged.
                if (!Local.Active && CanStart(p)) { Begin(p); return true; }
            }
            catch (Exception e) { Break(e); }
            return false;
        }

        private static void Break(Exception e)
        {
            // Because On checks _broken, the bash stays off for the rest of the session.
            _broken = true;
            Local.Stop();
            Plugin.ModLog.LogError("Shield bash error, bash disabled for this session: " + e);
        }

        private static void Hit(Player p)
        {
            var shield = Shield(p);
            if (shield == null) return;
            var fwd = p.transform.forward; fwd.y = 0f;
            // Forward is flattened onto the ground; a facing that is nearly vertical falls back to
            // world forward.
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            var o = p.transform.position;
            float r = Plugin.BashRange.Value;
            float arc = Plugin.BashAngle.Value;
            var targets = new List<KeyValuePair<float, Character>>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !IsEnemy(p, c)) continue;
                var d = c.transform.position - o; d.y = 0f;
                float dist = d.magnitude;
                // The target's radius (0.5 is the fallback passed to Safe.Get) widens the reach;
                // with range 2, an enemy of radius 1 counts up to 3 units away.
                if (dist > r + Safe.Get(c, "GetRadius", 0.5f)) continue;
                // Vector3.Angle measures from forward to either side, so BashAngle 60 covers a 120
                // degree cone; targets within 0.05 skip the test because their direction is
                // unreliable.
                if (dist > 0.05f && Vector3.Angle(fwd, d) > arc) continue;
                // A height gap above 2.5 units excludes targets well above or below the player.
                if (Mathf.Abs(c.transform.position.y - o.y) > 2.5f) continue;
                if (BehindCover(p.GetCenterPoint(), c.GetCenterPoint())) continue;   // duvarin arkasi
                targets.Add(new KeyValuePair<float, Character>(dist, c));
            }
            // Sorting nearest first makes the BashMaxTargets cap keep the closest enemies.
            targets.Sort(delegate(KeyValuePair<float, Character> a, KeyValuePair<float, Character> b)
            { return a.Key.CompareTo(b.Key); });
            int n = Mathf.Min(targets.Count, Plugin.BashMaxTargets.Value);
            // Damage and push are computed once and shared by every target.
            float blunt = BluntDamage(p, shield);
            float push = PushMultiplier(p);
            for (int i = 0; i < n; i++) Push(p, targets[i].Value, fwd, blunt, push);
            // The skill rises once per bash that hits at least one target, not once per target.
            if (n > 0 && Plugin.BashSkillGain.Value > 0f) Safe.Call(p, "RaiseSkill", Skills.SkillType.Blocking, Plugin.BashSkillGain.Value);
            // The effect is placed one unit ahead of and 1.2 units above the player's feet; an
            // exception here is swallowed so the visual cannot interrupt the hit.
            try { if (shield.m_shared.m_blockEffect != null) shield.m_shared.m_blockEffect.Create(o + fwd * 1f + Vector3.up * 1.2f, Quaternion.identity); }
            catch { }
            if (Plugin.DebugLog.Value) Plugin.ModLog.LogInfo("Bash: blunt " + blunt.ToString("0.#") + ", knockback x" + push.ToString("0.00") + ", " + n + " targets");
        }

        /// <summary>
        /// Any CoverWorld that still exists and whose Intersects reports a hit on the segment
        /// between the two centre points counts as cover.
        /// </summary>
        private static bool BehindCover(Vector3 from, Vector3 to)
        {
            foreach (MobileCover.CoverWorld w in MobileCover.CoverWorld.Instances)
            {
                Vector3 hit; float d;
                if (w && w.Intersects(from, to, out hit, out d)) return true;
            }
            return false;
        }

        private static bool IsEnemy(Player p, Character c)
        {
            // Not-player and not-tamed is passed as the fallback value if BaseAI.IsEnemy cannot be
            // called.
            return Safe.Static(typeof(BaseAI), "IsEnemy", !c.IsPlayer() && !c.IsTamed(), p, c);
        }

        private static void Push(Player p, Character c, Vector3 fwd, float blunt, float push)
        {
            var d = c.transform.position - p.transform.position; d.y = 0f;
            // Push goes from the player to the target; a target on the same spot is pushed along
            // forward.
            d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
            bool boss = Safe.Bool(c, "IsBoss");
            var hit = new HitData();
            hit.m_dir = d;
            hit.m_point = c.GetCenterPoint();
            // Bosses get 30% of the knockback; with BashKnockback 50 and push 1.5, a normal enemy
            // gets 75 and a boss 22.5.
            hit.m_pushForce = Plugin.BashKnockback.Value * push * (boss ? .3f : 1f);
            hit.m_attacker = p.GetZDOID();
            // Only blunt damage is set; every other damage type stays at its default.
            hit.m_damage.m_blunt = blunt;
            c.Damage(hit);
        }

        // Calkan gucu = max(ham taban, kalkanin blockPower'inin bir kismi), blocking skill payi ile carpilir.
        // Skill sifirken bile ham baz kadar vurur; skill bunun UZERINE binen bir bonus, tabani kesmez.
        public static float BluntDamage(Player p, ItemDrop.ItemData shield)
        {
            // Example: blockPower 40, ratio 0.5 and min 10 give max(10, 20) = 20; at skill 0.5
            // with BashSkillDamage 1 that becomes 20 × 1.5 = 30.
            float power = shield != null ? shield.m_shared.m_blockPower : 0f;
            return Mathf.Max(Plugin.BashMinBlunt.Value, power * Plugin.BashBluntRatio.Value)
                 * (1f + BlockSkill(p) * Plugin.BashSkillDamage.Value);
        }

        // 0..1.
        public static float BlockSkill(Player p)
        {
            // Because of the fallback value of 0, an unreadable skill adds no bonus to damage or
            // push.
            return Mathf.Clamp01(Safe.Get(p, "GetSkillFactor", 0f, Skills.SkillType.Blocking));
        }

        // Skill 0: x1.0; skill 1: x(1 + Plugin.BashSkillPush).
        public static float PushMultiplier(Player p)
        {
            // With BashSkillPush 0.5 and skill 0.6, the multiplier is 1.3.
            return 1f + BlockSkill(p) * Plugin.BashSkillPush.Value;
        }
        /// <summary>
        /// BashPose reads this same instance to pose the local player.
        /// </summary>
        public static readonly Motion Local = new Motion();
        private static float _lastStart = -999f;

    }

    /// <summary>
    /// Timeline for one bash: T counts up while Active, Hit marks when the blow lands, and Duration
    /// ends it; both local and remote players use this class.
    /// </summary>
    internal sealed class Motion
    {
        public float T, Duration, Hit;
        public bool Active { get; private set; }
        /// <summary>
        /// Duration is kept at least 0.15 past Hit, so Tick's crossing check can fire before the
        /// motion ends; Hit 0.3 with duration 0.2 becomes 0.45.
        /// </summary>
        public void Start(float hit, float duration) { Active = true; T = 0; Hit = hit; Duration = Mathf.Max(hit + .15f, duration); }
        public void Advance(float dt)
        {
            if (!Active) return;
            T += dt;
            // Once inactive, BashPose releases the pose on its next pass.
            if (T >= Duration) Active = false;
        }
        public void Stop() { Active = false; }
        /// <summary>
        /// Config cannot shrink the swing to nothing: the hit lands at 0.1 at the earliest, and the
        /// motion lasts at least 0.2 past it.
        /// </summary>
        public static float BashHit { get { return Mathf.Max(.1f, Plugin.BashHitTime.Value); } }
        public static float BashDuration { get { return Mathf.Max(BashHit + .2f, Plugin.BashAnimDuration.Value); } }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BashStartAttackPatch
    {
        /// <summary>
        /// Returning false from the prefix skips the original StartAttack, and __result false tells
        /// the caller that no attack began.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (!Bash.BlockVanillaAttack(__instance, secondaryAttack)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BashUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player ticks here; remote players are handled by BashNet.
            if (__instance == Player.m_localPlayer) Bash.Tick(__instance);
        }
    }

    // Uzaktaki oyuncunun vurusu yalniz bir sayaca baglanir; animasyon yerelde cozulur.
    internal static class BashNet
    {
        /// <summary>
        /// Players beyond 60 units are dropped from tracking; null keys are swept every 5 seconds.
        /// </summary>
        private const float Range = 60f, CleanupEvery = 5f;
        internal sealed class Remote { public ZNetView View; public int Last; public bool Seen; public readonly Motion Motion = new Motion(); }
        /// <summary>
        /// A stable hash gives every client the same ZDO key.
        /// </summary>
        private static readonly int KeyBash = "Garravia.ShieldTactics.bash".GetStableHashCode();
        private static readonly Dictionary<Player, Remote> _remotes = new Dictionary<Player, Remote>();
        private static readonly List<Player> _dead = new List<Player>();
        private static int _seq;
        private static float _cleanup;
        public static void Started()
        {
            // The counter cycles through 1..1000000 and never writes 0, the value readers get by
            // default; only the owner writes to its ZDO.
            try { var me = Player.m_localPlayer; if (me == null || !GuardCombat.Owner(me)) return; _seq = _seq % 1000000 + 1; GuardCombat.View(me).GetZDO().Set(KeyBash, _seq); } catch { }
        }
        public static Remote Get(Player o) { Remote r; return o != null && _remotes.TryGetValue(o, out r) ? r : null; }
        public static IEnumerable<KeyValuePair<Player, Remote>> Remotes { get { return _remotes; } }
        public static void TickRemotes(float dt)
        {
            // Clearing drops every remote motion when there is no local player, the bash is off,
            // or ShowOthers is off.
            var me = Player.m_localPlayer; if (me == null || !Plugin.BashEnabled.Value || !Plugin.ShowOthers.Value) { _remotes.Clear(); return; }
            float maxD2 = Range * Range;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                if ((p.transform.position - me.transform.position).sqrMagnitude > maxD2) { _remotes.Remove(p); continue; }
                // The view is looked up once, when a player starts being tracked.
                Remote r; if (!_remotes.TryGetValue(p, out r)) _remotes[p] = r = new Remote { View = GuardCombat.View(p) };
                if (r.View == null || !r.View.IsValid()) { r.Motion.Stop(); continue; }
                int c = r.View.GetZDO().GetInt(KeyBash, 0);
                // The first read only records the counter, so a player coming into range does not
                // replay an older bash; any later change, in either direction, starts the motion.
                if (!r.Seen) { r.Seen = true; r.Last = c; }
                else if (c != r.Last) { r.Last = c; r.Motion.Start(Motion.BashHit, Motion.BashDuration); }
                if (p.IsDead()) r.Motion.Stop();
                r.Motion.Advance(dt);
            }
            _cleanup -= dt;
            if (_cleanup > 0f) return;
            _cleanup = CleanupEvery;
            // Destroyed players compare equal to null, so this finds their stale entries; they are
            // collected first because the dictionary cannot change while it is being enumerated.
            _dead.Clear(); foreach (var k in _remotes.Keys) if (k == null) _dead.Add(k);
            foreach (var k in _dead) _remotes.Remove(k);
        }
    }

    /// <summary>
    /// Order 30000 runs this component's Update and LateUpdate after scripts with a lower order.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal class BashPose : MonoBehaviour
    {
        private readonly Dictionary<Player, Rig> _rigs = new Dictionary<Player, Rig>();
        private readonly List<Player> _gone = new List<Player>();
        private float _cleanup;

        /// <summary>
        /// Remotes are ticked before posing, so a counter change seen this frame shows up in the
        /// same frame's pose.
        /// </summary>
        private void Update()
        {
            try { BashNet.TickRemotes(Time.deltaTime); } catch { }
            ApplyAll(true);
        }
        private void LateUpdate() { ApplyAll(false); }

        /// <summary>
        /// Update poses animators in AnimatePhysics mode and LateUpdate poses the rest, because
        /// Apply skips any rig whose mode does not match the pass.
        /// </summary>
        private void ApplyAll(bool physicsPass)
        {
            var me = Player.m_localPlayer;
            if (me != null) Apply(me, Bash.Local, physicsPass);
            foreach (var r in BashNet.Remotes)
                if (r.Key != null) Apply(r.Key, r.Value.Motion, physicsPass);
            // Cleanup runs only in the late pass, once every 5 seconds.
            if (physicsPass) return;
            _cleanup -= Time.deltaTime;
            if (_cleanup > 0f) return;
            _cleanup = 5f;
            _gone.Clear();
            // Rigs are dropped for destroyed players and for remotes BashNet no longer tracks; the
            // local player's rig is kept.
            foreach (var k in _rigs.Keys) if (k == null || (k != me && BashNet.Get(k) == null)) _gone.Add(k);
            foreach (var p in _gone) { if (p != null) Release(_rigs[p]); _rigs.Remove(p); }
        }

        private void Apply(Player p, Motion m, bool physicsPass)
        {
            Rig s; _rigs.TryGetValue(p, out s);
            // A rig is only created while a motion is active, so idle players never get one.
            if (s == null) { if (!m.Active) return; s = new Rig(); _rigs[p] = s; }
            // After an exception, a rig stays disabled for that player for the life of this
            // component.
            if (s.Disabled) return;
            // Before binding, the player's child animator decides which pass to use.
            if (ProcAnim.UpdatesInPhysics(s.Anim != null ? s.Anim : p.GetComponentInChildren<Animator>()) != physicsPass) return;
            try
            {
                // When the motion ends, Release undoes the layer once.
                if (!m.Active) { Release(s); return; }
                if (!Bind(p, s)) return;
                // Layered records that Release still owes a Restore call.
                s.Layer.Begin(); s.Layered = true;
                Uppercut(p, s, m);
                s.Layer.End();
            }
            catch (Exception e) { Plugin.ModLog.LogWarning("Shield bash motion disabled for " + p.GetPlayerName() + ": " + e.Message); Release(s); s.Disabled = true; }
        }

        private static void Release(Rig rig)
        {
            if (!rig.Layered) return;
            try { rig.Layer.Restore(); } catch { }
            rig.Layered = false;
        }

        private static bool Bind(Player p, Rig rig)
        {
            Animator anim = p.GetComponentInChildren<Animator>();
            // The same animator with a bound arm reuses the cached bones; a different animator
            // triggers a rebind.
            if (anim == rig.Anim && rig.LeftArm != null) return rig.LeftArm.Valid;
            Release(rig);   // instance degisti: eski transform'lara yazilmaz, once temizle
            rig.Anim = anim;
            GameObject go = p.gameObject;
            rig.Hips = ProcAnim.FindBone(go, HumanBodyBones.Hips, "Hips");
            rig.Spine = ProcAnim.FindBone(go, HumanBodyBones.Spine, "Spine");
            rig.Chest = ProcAnim.FindBone(go, HumanBodyBones.Chest, "Spine1");
            rig.LeftArm = ArmChain.Left(go);
            BoneLayer bl = rig.Layer; bl.Clear();
            bl.Add(rig.Hips, false);
            bl.Add(rig.Spine, false);
            bl.Add(rig.Chest, false);
            if (rig.LeftArm.Valid) rig.LeftArm.AddTo(bl);
            // Returning false makes Apply skip posing for a rig without a valid left arm.
            return rig.LeftArm.Valid;
        }

        /// <summary>
        /// Smoothstep across [a, b]: 0 before a, 1 after b and eased in between, so S(0, 1, 0.5) =
        /// 0.5.
        /// </summary>
        private static float S(float a, float b, float t) { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t)); }

        /// <summary>
        /// Offsets are scaled by this length, so the hand targets follow the character's size.
        /// </summary>
        private static float ArmLength(ArmChain arm) { return Vector3.Distance(arm.Upper.position, arm.Lower.position) + Vector3.Distance(arm.Lower.position, arm.Hand.position); }

        private static void Uppercut(Player p, Rig rig, Motion m)
        {
            ArmChain arm = rig.LeftArm;
            float t = m.T, hit = m.Hit, d = m.Duration;
            // With Hit 0.4 and duration 0.8: the reach phase ends at clipEnd 0.18, the strike at
            // 0.4, and the support phase at supportEnd 0.62.
            float clipEnd = hit * .45f;
            float supportEnd = hit + (d - hit) * .55f;
            // Weight eases in over the first 60% of clipEnd and out from supportEnd; with the
            // numbers above it is 1 from 0.108 to 0.62 and reaches 0 at 0.8.
            float weight = S(0f, clipEnd * .6f, t) * (1f - S(supportEnd, d, t));
            if (weight <= .001f) return;

            float reach = S(0f, clipEnd, t);
            float strike = S(clipEnd, hit, t);
            float support = Mathf.Clamp01(Mathf.InverseLerp(hit, supportEnd, t));
            // Squaring makes the follow-through start slowly.
            support *= support;

            var forward = p.transform.forward;
            var right = p.transform.right;
            var up = Vector3.up;
            var shoulder = arm.Upper.position;
            float len = ArmLength(arm);
            float peak = Plugin.BashStrikeHeight.Value;
            float windLow = Plugin.BashWindupLow.Value;
            float cross = Plugin.BashCross.Value;

            var startHand = arm.Hand.position;
            // Targets are shoulder offsets along the body axes, times arm length: windup low and
            // to the left, hit far forward at BashStrikeHeight and shifted right by BashCross,
            // sweep back left.
            var windup = shoulder + len * (forward * .25f - up * windLow - right * .25f);
            var hitPos = shoulder + len * (forward * .88f + up * peak + right * cross);
            var sweep = shoulder + len * (forward * .45f + up * (peak + .05f) - right * Plugin.BashSweepLeft.Value);
            // Nested lerps chain the phases, so once strike reaches 1, the start and windup points
            // no longer affect the target.
            var target = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(startHand, windup, reach), hitPos, strike), sweep, support);

            float twist = Plugin.BashBodyTwist.Value;
            // Yaw goes from -0.5 twist during reach to +twist at the strike and settles at -0.8
            // twist in support; pitch goes from +6 to -8 degrees.
            float yawDegrees = -twist * .5f * reach * (1f - strike) + twist * strike * (1f - support) - twist * .8f * support;
            float pitchDegrees = 6f * reach * (1f - strike) - 8f * strike;
            // Yaw is split 40/60 between spine and chest, and pitch half each, all scaled by
            // weight.
            ProcAnim.Rotate(rig.Spine, up, yawDegrees * .4f * weight);
            ProcAnim.Rotate(rig.Spine, right, pitchDegrees * .5f * weight);
            ProcAnim.Rotate(rig.Chest, up, yawDegrees * .6f * weight);
            ProcAnim.Rotate(rig.Chest, right, pitchDegrees * .5f * weight);
            // The elbow hint sits below and to the body's left of the shoulder.
            var hint = shoulder - right * .35f - up * .3f;
            TwoBoneIK.Solve(arm.Upper, arm.Lower, arm.Hand, target, hint, weight);
        }

        private sealed class Rig
        {
            public Animator Anim;
            public Transform Hips, Spine, Chest;
            public ArmChain LeftArm;
            public readonly BoneLayer Layer = new BoneLayer();
            public bool Layered;
            public bool Disabled;
        }
    }
}
