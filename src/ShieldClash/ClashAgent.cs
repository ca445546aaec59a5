/*
 * Lets a player lock onto a touching character and push it, with one agent on each character
 * playing either the pushing side (on a player) or the held side (on anything else). The owning
 * player's InputTick picks the nearest eligible touching character and sends it a fresh session
 * token; the held character's owner checks the request, starts a lease, records the pair on its
 * ZDO and replies with the measured offset. After the reply the player sends its look heading
 * every 0.05 s to keep the lease alive. Each side's Motion steers movement and ApplyDrive, once
 * BeginDrive has run, writes the horizontal rigidbody velocity. Either side ends the session by
 * clearing its ZDO marks, restoring collisions and sending ST_ClashEnd to the other.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    public sealed class ClashAgent : MonoBehaviour
    {
        Character character;
        ZNetView view;
        Player holder;
        /// <summary>
        /// Pushing side only: the agent being pushed, set when the request is sent and kept until
        /// the session ends.
        /// </summary>
        ClashAgent target;
        /// <summary>
        /// Session id created by the player; non-null means a request is pending or confirmed, and
        /// every reply, pulse and end message must carry it.
        /// </summary>
        string token;
        bool active;
        bool registered;
        /// <summary>
        /// Flat unit direction from the player to the held character; the held character is kept at
        /// distance along this axis.
        /// </summary>
        Vector3 axis;
        /// <summary>
        /// Held side only: the last valid heading received in a pulse.
        /// </summary>
        Vector3 requestedAxis;
        Vector3 wantedVelocity;
        /// <summary>
        /// Smoothed horizontal velocity that ApplyDrive writes into the rigidbody.
        /// </summary>
        Vector3 driveVelocity;
        bool driving;
        ClashCollisionPair collisionPair;
        float distance;
        float resistance;
        float requestedAt;
        float confirmedAt;
        float nextPulse;
        float cooldown;
        /// <summary>
        /// Seconds stepping has been blocked in a row; reset to zero by any free step, and 0.55 s
        /// ends the session.
        /// </summary>
        float blockedFor;
        float nextPosePulse;
        float lastEffort;
        readonly ClashPress press = new ClashPress();
        /// <summary>
        /// Held side only: which peer and session hold this character, and until when the hold is
        /// live.
        /// </summary>
        readonly ClashLease lease = new ClashLease();

        internal bool Reserved
        {
            // On a player this covers pending and confirmed sessions alike; on anything else it
            // needs a holder, a live lease and ownership of this view.
            get { return character is Player ? target && token != null : holder && lease.Live(Time.time) && view && view.IsOwner(); }
        }
        internal bool ServerLocked { get { return !(character is Player) && Reserved; } }
        internal bool ConsumesShortcut(bool held, bool eligible) { return press.Consumes(held, eligible); }

        /// <summary>
        /// Reads only ZDO data, so pose code on any client can find the pair; partner is null and
        /// the result false when the token is empty or either side is dead.
        /// </summary>
        internal bool PosePair(out Character partner, out bool pushing)
        {
            partner = null; pushing = character is Player;
            if (!view || !view.IsValid() || !ClashModule.Enabled.Value || view.GetZDO().GetString(ClashKeys.Token, "") == "") return false;
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(ClashKeys.Partner)) : null;
            partner = instance ? instance.GetComponent<Character>() : null;
            return partner && !character.IsDead() && !partner.IsDead();
        }

        void Awake()
        {
            character = GetComponent<Character>(); view = GuardCombat.View(character);
            // The pose component is added before the validity check, so it exists even on agents
            // that get disabled.
            if (!GetComponent<ClashPose>()) gameObject.AddComponent<ClashPose>();
            if (!view || !view.IsValid()) { enabled = false; return; }
            view.Register<ZDOID, string>(ClashKeys.Start, RPC_Start);
            view.Register<ZDOID, string, bool, Vector3>(ClashKeys.Reply, RPC_Reply);
            view.Register<string, Vector3>(ClashKeys.Pulse, RPC_Pulse);
            // registered is set only after all four handlers exist; OnDestroy and the start path
            // in InputTick both check it.
            view.Register<string>(ClashKeys.End, RPC_End); registered = true;
        }

        void OnDestroy() { if (!registered) return; if (character is Player) EndLocal(false, null); else EndServer(true); }

        void Update()
        {
            if (character is Player)
            {
                // Losing ownership of the view drops the player's session without a network end
                // message.
                if (token != null && (!view || !view.IsValid() || !view.IsOwner())) EndLocal(false, null);
            }
            else if (lease.Token != null && (!holder || !lease.Live(Time.time) || !view || !view.IsValid() || !view.IsOwner())) EndServer(true);
        }

        internal void InputTick()
        {
            Player player = character as Player;
            // Only the local player's own agent, on a client that owns its view, reads input.
            if (player == null || player != Player.m_localPlayer || !view || !view.IsValid() || !view.IsOwner()) return;
            bool ready = ClashModule.Ready(player, true);
            bool canStart = !target && ready && Time.time >= cooldown;
            // The key state is sampled on every tick, including ticks that return early below.
            bool held = press.Sample(ClashModule.ActivationKey.Value.IsPressed(), ready);
            // A token left on the ZDO with no local session is cleared.
            if (token == null && view.GetZDO().GetString(ClashKeys.Token, "") != "") Mark(ZDOID.None, "");
            if (token != null && !target) { EndLocal(false, null); return; }
            if (target)
            {
                if (!ClashModule.Ready(player, true)) { EndLocal(false, null); return; }
                // A request with no reply after 1.1 s is abandoned.
                if (!active && Time.time - requestedAt > 1.1f) { EndLocal(false, null); return; }
                if (active && Time.time >= nextPulse)
                {
                    if (!target.view || !target.view.IsValid()) { EndLocal(false, null); return; }
                    nextPulse = Time.time + 0.05f;
                    Vector3 currentAxis = ClashPhysics.Flat(player.GetLookDir());
                    // When the normalized look direction fails ValidAxis, for example when it is
                    // zero, the last confirmed axis is sent instead.
                    Vector3 wanted = currentAxis.normalized;
                    target.view.InvokeRPC(ClashKeys.Pulse, token, ClashDrive.ValidAxis(wanted) ? wanted : axis);
                }
                return;
            }
            if (!canStart || !held) return;
            if (ClashRules.Critical(player.GetStamina(), player.GetMaxStamina(), ClashModule.CriticalFraction.Value)) { Message(player, L.S("Not enough stamina for a Shield Clash.", "Shield Clash için stamina yetersiz.")); return; }
            // Picks the eligible touching character with the smallest gap; candidates out of
            // contact are skipped.
            Character nearest = null; float nearestGap = float.PositiveInfinity;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                float gap; Vector3 delta;
                if (!ClashModule.Eligible(candidate, player) || !ClashPhysics.Contact(candidate, player, out delta, out gap)) continue;
                if (gap < nearestGap) { nearest = candidate; nearestGap = gap; }
            }
            if (!nearest) { Message(player, L.S("No suitable enemy at your shield.", "Kalkanın önünde uygun düşman yok.")); return; }
            ClashModule.Ensure(nearest); target = nearest.GetComponent<ClashAgent>();
            // A target without registered RPCs cannot answer, so the request is dropped.
            if (!target || !target.registered) { target = null; return; }
            // Token is 32 hex digits in "N" format, which is what RPC_Start parses; active stays
            // false until a reply arrives.
            token = Guid.NewGuid().ToString("N"); active = false; requestedAt = Time.time;
            target.view.InvokeRPC(ClashKeys.Start, character.GetZDOID(), token);
        }

        void RPC_Start(long sender, ZDOID playerId, string session)
        {
            // Runs only on the owner of a non-player's view and rejects tokens that are not in "N"
            // format.
            if (character is Player || !view.IsOwner() || !ClashModule.Enabled.Value || !Guid.TryParseExact(session, "N", out _)) return;
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(playerId) : null;
            Player starter = instance ? instance.GetComponent<Player>() : null;
            ZNetView sourceView = starter ? GuardCombat.View(starter) : null;
            // The sender must own the starting player's ZDO, so a peer cannot start a session in
            // another player's name.
            if (!sourceView || !sourceView.IsValid() || sourceView.GetZDO().GetOwner() != sender) return;
            float timestamp = Time.time;
            // A lease whose holder is gone or whose time has run out is cleared before the new
            // request is judged.
            if (lease.Token != null && (!holder || !lease.Live(timestamp))) EndServer(false);
            bool heldBeforeRequest = lease.Live(timestamp);
            bool accepted = ClashModule.Ready(starter, false) && ClashModule.Eligible(character, starter) && ClashPhysics.Contact(character, starter, out _, out _) && lease.Begin(sender, session, timestamp);
            // When the lease was already live, a successful Begin leaves holder, axis, distance
            // and the collision pair untouched; only a fresh lease sets them.
            if (accepted && !heldBeforeRequest)
            {
                holder = starter; axis = ClashPhysics.Flat(character.transform.position - starter.transform.position).normalized; requestedAxis = axis;
                distance = ClashPhysics.Flat(character.transform.position - starter.transform.position).magnitude;
                resistance = Resistance(character); collisionPair = ClashCollisionPair.Acquire(character, starter);
                Mark(starter.GetZDOID(), session);
            }
            // The reply goes only to the requesting peer; the offset is axis times distance, or
            // zero on refusal.
            sourceView.InvokeRPC(sender, ClashKeys.Reply, character.GetZDOID(), session, accepted, accepted ? axis * distance : Vector3.zero);
        }

        void RPC_Reply(long sender, ZDOID targetId, string session, bool accepted, Vector3 offset)
        {
            Player starter = character as Player;
            // Accepts a reply only for the current session and target, sent by the peer that owns
            // the target.
            if (starter == null || !view.IsOwner() || !target || token != session || target.character.GetZDOID() != targetId || !target.view || !target.view.IsValid() || target.view.GetZDO().GetOwner() != sender) return;
            // Duplicate replies after confirmation are ignored.
            if (active) return;
            Vector3 measuredAxis; float measuredDistance;
            // The offset must be finite and between 0.3 and 2 m long, e.g. a 2.5 m offset ends the
            // request.
            if (!accepted || !ClashModule.Ready(starter, true) || !ClashPhysics.Contact(target.character, starter, out measuredAxis, out measuredDistance) || !ClashRules.Finite(offset.x) || !ClashRules.Finite(offset.y) || !ClashRules.Finite(offset.z) || offset.magnitude < 0.3f || offset.magnitude > 2f) { EndLocal(false, null); return; }
            // The held side's offset replaces the player's own measurement, so both sides hold the
            // same axis and distance; zeroed timers make the first pulse and effort write happen
            // on the next tick.
            axis = ClashPhysics.Flat(offset).normalized; distance = ClashPhysics.Flat(offset).magnitude; active = true; confirmedAt = Time.time; nextPosePulse = nextPulse = 0f; lastEffort = 0f;
            blockedFor = 0f; resistance = Resistance(target.character); collisionPair = ClashCollisionPair.Acquire(starter, target.character); Mark(targetId, token); EntryFeedback(starter);
            Message(starter, L.S("Shield Clash! Release block to let go.", "Shield Clash! Bırakmak için bloğu bırak."));
        }

        void RPC_Pulse(long sender, string session, Vector3 heading)
        {
            if (character is Player || !view.IsOwner() || !holder || !ClashDrive.ValidAxis(heading)) return;
            ZNetView carrierView = GuardCombat.View(holder);
            // A heading is taken only from the peer that owns the holder's ZDO, and only when the
            // lease accepts the refresh for that session.
            if (carrierView && carrierView.IsValid() && carrierView.GetZDO().GetOwner() == sender && lease.Refresh(sender, session, Time.time)) requestedAxis = heading.normalized;
        }

        void RPC_End(long sender, string session)
        {
            if (!view.IsOwner()) return;
            if (character is Player) { if (target && token == session && target.view && target.view.IsValid() && target.view.GetZDO().GetOwner() == sender) EndLocal(false, L.S("Shield Clash ended.", "Shield Clash bitti.")); }
            else if (lease.Matches(sender, session)) EndServer(false);
        }

        void Mark(ZDOID partner, string session)
        {
            // The partner id and token are written to the ZDO so that PosePair and the other side
            // can check the pair.
            view.GetZDO().Set(ClashKeys.Partner, partner); view.GetZDO().Set(ClashKeys.Token, session ?? "");
            if (string.IsNullOrEmpty(session)) view.GetZDO().Set(ClashKeys.Effort, 0f);
        }

        void EndLocal(bool exhausted, string message)
        {
            // Target and token are kept before clearing so the end message can still be sent.
            ClashAgent oldTarget = target; string oldToken = token;
            collisionPair?.Dispose(); collisionPair = null;
            // The 0.35 s cooldown blocks a new start through canStart in InputTick.
            target = null; token = null; active = false; driving = false; cooldown = Time.time + 0.35f;
            if (view && view.IsValid() && view.IsOwner()) Mark(ZDOID.None, "");
            if (oldTarget && oldTarget.view && oldTarget.view.IsValid() && !string.IsNullOrEmpty(oldToken)) oldTarget.view.InvokeRPC(ClashKeys.End, oldToken);
            Player player = character as Player;
            if (player != null && view && view.IsValid() && view.IsOwner())
            {
                // Running out of stamina stops movement and staggers the player backwards along
                // the axis.
                if (exhausted) { player.SetMoveDir(Vector3.zero); player.Stagger(-axis); }
                if (message != null) Message(player, message);
            }
        }

        void EndServer(bool notify)
        {
            Player oldHolder = holder; string oldToken = lease.Token; long oldPeer = lease.Peer;
            collisionPair?.Dispose(); collisionPair = null;
            // Local state is always cleared, but ZDO marks and the move direction change only on
            // the owner.
            holder = null; lease.End(); driving = false; blockedFor = 0f;
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            Mark(ZDOID.None, ""); character.SetMoveDir(Vector3.zero);
            if (notify && oldHolder && !string.IsNullOrEmpty(oldToken))
            {
                ZNetView holderView = GuardCombat.View(oldHolder);
                // The end message goes only to the peer recorded in the lease.
                if (holderView && holderView.IsValid()) holderView.InvokeRPC(oldPeer, ClashKeys.End, oldToken);
            }
        }

        internal void BreakFromHit()
        {
            if (ServerLocked) EndServer(true);
            else if (character is Player && active) EndLocal(false, null);
        }

        /// <summary>
        /// Returns true while this agent is steering its character; speed is the limit the caller
        /// should use.
        /// </summary>
        internal bool Motion(float dt, out float speed)
        {
            speed = 0f; wantedVelocity = Vector3.zero;
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            Player player = character as Player; if (player != null) return PlayerMotion(player, dt, out speed);
            // A held character with no holder quietly clears any leftover lease or ZDO token.
            if (!holder) { driving = false; if (lease.Token != null || view.GetZDO().GetString(ClashKeys.Token, "") != "") EndServer(false); return false; }
            ZNetView holderView = GuardCombat.View(holder);
            if (!lease.Live(Time.time) || !holderView || !holderView.IsValid() || holderView.GetZDO().GetOwner() != lease.Peer || !ClashModule.Ready(holder, false) || !ClashModule.Eligible(character, holder) ||
                Mathf.Abs(character.transform.position.y - holder.transform.position.y) > 0.65f)
            { EndServer(true); return false; }
            ClashAgent holderAgent = holder.GetComponent<ClashAgent>();
            // The holder's agent has active and token set only on the client that owns the player,
            // so the direct axis is used only when that same client runs both sides; otherwise the
            // pulsed heading is used.
            Vector3 desiredAxis = holderAgent && holderAgent.active && holderAgent.token == lease.Token ? holderAgent.axis : requestedAxis;
            Vector3 newAxis = ClashDrive.Steer(axis, desiredAxis, dt);
            // Offset from the held character to its slot at distance along the new axis; a slot
            // more than 1.1 m away ends the hold.
            Vector3 ideal = ClashPhysics.Flat(holder.transform.position + newAxis * distance - character.transform.position);
            if (ideal.magnitude > 1.1f) { EndServer(true); return false; }
            float effective = ClashDrive.Speed(ClashModule.Speed.Value, resistance);
            speed = effective * 2.2f;
            // Holder velocity plus orbit velocity plus a correction toward the slot, capped at 2.2
            // times effective; e.g. a speed setting of 3 with resistance 2.25 gives effective 2
            // and a cap of 4.4.
            wantedVelocity = ClashDrive.Follow(ClashPhysics.Flat(holder.GetVelocity()) + ClashDrive.Orbit(axis, newAxis, distance, dt), ideal, effective);
            bool blocked = !ClashPhysics.CanStep(character, holder, wantedVelocity * dt);
            if (ClashDrive.ObstructionTimedOut(blocked, dt, ref blockedFor)) { EndServer(true); return false; }
            // A blocked step stops the drive and keeps the old axis, so the turn is retried next
            // frame.
            if (blocked) wantedVelocity = driveVelocity = Vector3.zero;
            else axis = newAxis;
            // Move input is velocity over effective speed, capped at 1, and the held character
            // turns to face the holder.
            character.SetMoveDir(ClashDrive.Limit(wantedVelocity / effective, 1f)); character.SetLookDir(-axis, 0f);
            return true;
        }

        bool PlayerMotion(Player player, float dt, out float speed)
        {
            speed = 0f;
            if (!target) { driving = false; return false; }
            // While awaiting the reply the player is held still, and true keeps it under this
            // control.
            if (!active) { player.SetMoveDir(Vector3.zero); return true; }
            if (!ClashModule.Ready(player, true) || !target.character || target.character.IsDead() || !target.view || !target.view.IsValid()) { EndLocal(false, null); return false; }
            Vector3 oldAxis = axis; Vector3 lookAxis = ClashPhysics.Flat(player.GetLookDir()); Vector3 newAxis = ClashDrive.Steer(oldAxis, lookAxis.normalized, dt);
            // After a 0.55 s grace period the held side must still carry this token on its ZDO,
            // otherwise it has let go.
            if (Time.time - confirmedAt > 0.55f && target.view.GetZDO().GetString(ClashKeys.Token, "") != token) { EndLocal(false, null); return false; }
            // Difference between where the held character is and where axis times distance puts
            // it.
            Vector3 error = ClashPhysics.Flat(target.character.transform.position - player.transform.position - axis * distance);
            if (error.magnitude > 1.1f || Mathf.Abs(target.character.transform.position.y - player.transform.position.y) > 0.65f) { EndLocal(false, null); return false; }
            Vector3 move = Vector3.ClampMagnitude(ClashPhysics.Flat(player.GetMoveDir()), 1f);
            speed = ClashDrive.Speed(ClashModule.Speed.Value, resistance);
            // Pace slows the push as the held character lags behind its slot in the direction of
            // travel.
            wantedVelocity = move * speed * ClashDrive.Pace(error, move);
            Vector3 step = wantedVelocity * dt;
            Vector3 orbit = ClashDrive.Orbit(axis, newAxis, distance, dt) * dt;
            Vector3 heldStep = step + orbit;
            // Blocked when either the player's own step or the held character's step (the same
            // move plus the orbit) would collide.
            bool blocked = !ClashPhysics.CanStep(player, target.character, step) || !ClashPhysics.CanStep(target.character, player, heldStep);
            if (blocked) { player.SetMoveDir(Vector3.zero); driveVelocity = wantedVelocity = Vector3.zero; }
            else axis = newAxis;
            if (ClashDrive.ObstructionTimedOut(blocked, dt, ref blockedFor)) { EndLocal(false, L.S("Shield Clash: blocked by an obstacle.", "Shield Clash: engel yüzünden bırakıldı.")); return false; }
            float effort = Mathf.Clamp(Vector3.Dot(move, axis), 0f, 1f);
            // Effort, the forward part of the input along the axis, is written at most every 0.08
            // s and only after changing by 0.025 or more.
            if (Time.time >= nextPosePulse && Mathf.Abs(effort - lastEffort) >= 0.025f) { view.GetZDO().Set(ClashKeys.Effort, effort); lastEffort = effort; nextPosePulse = Time.time + 0.08f; }
            // Stamina is checked both before and after the drain, so the session ends in the same
            // frame stamina turns critical.
            if (ClashRules.Critical(player.GetStamina(), player.GetMaxStamina(), ClashModule.CriticalFraction.Value)) { EndLocal(true, L.S("Shield Clash: out of stamina, guard broken!", "Shield Clash: stamina bitti, savunma kırıldı!")); return false; }
            Drain(player, move, dt);
            if (ClashRules.Critical(player.GetStamina(), player.GetMaxStamina(), ClashModule.CriticalFraction.Value)) { EndLocal(true, L.S("Shield Clash: out of stamina, guard broken!", "Shield Clash: stamina bitti, savunma kırıldı!")); return false; }
            return true;
        }

        void Drain(Player player, Vector3 move, float dt)
        {
            Vector3 side = Vector3.Cross(Vector3.up, axis);
            // Cost depends on resistance and on the forward and sideways parts of the input; it is
            // scaled per second by dt.
            float cost = (float)ClashRules.Cost(resistance, Vector3.Dot(move, axis), Vector3.Dot(move, side));
            player.UseStamina(cost * ClashModule.CostMultiplier.Value * dt);
        }

        internal void BeginDrive()
        {
            if (driving) return;
            // Seeded from the current flat velocity so the takeover starts without a jump;
            // repeated calls while driving do nothing.
            driveVelocity = ClashPhysics.Flat(character.GetVelocity()); driving = true;
        }

        internal void ApplyDrive(float dt)
        {
            if (!driving || !Reserved || !view || !view.IsValid() || !view.IsOwner() || character.IsDead() || character.IsStaggering()) { driving = false; return; }
            Rigidbody body = ClashModule.Body(character); if (!body || body.isKinematic) return;
            Character carrier = character is Player ? (target ? target.character : null) : holder;
            if (!carrier) return;
            // Smoothed toward the wanted velocity, e.g. at dt 0.02 it covers about 38% of the gap.
            driveVelocity = ClashDrive.Approach(driveVelocity, wantedVelocity, dt);
            if (!ClashPhysics.CanStep(character, carrier, driveVelocity * dt)) driveVelocity = Vector3.zero;
            // Only x and z are replaced, so vertical motion such as falling is kept.
            Vector3 velocity = body.linearVelocity; velocity.x = driveVelocity.x; velocity.z = driveVelocity.z;
            body.linearVelocity = velocity;
        }

        void EntryFeedback(Player player)
        {
            if (!ClashModule.ContactFeedback.Value || player != Player.m_localPlayer) return;
            // The block effect and camera shake are placed halfway between the player and the held
            // character, only for the local player.
            Vector3 point = player.GetCenterPoint() + axis * (distance * 0.5f);
            GuardCombat.LeftItem(player)?.m_shared?.m_blockEffect?.Create(point, Quaternion.LookRotation(axis), null, 1f);
            if (GameCamera.instance) GameCamera.instance.AddShake(point, 12f, 0.12f, false);
        }

        static float Resistance(Character c)
        {
            Rigidbody body = ClashModule.Body(c);
            // A character without a rigidbody is treated as having a mass of 20.
            return (float)ClashRules.Resistance(body ? body.mass : 20f, ClashPhysics.Height(c), c.GetLevel());
        }

        static void Message(Player p, string text) { p.Message(MessageHud.MessageType.Center, text); }
    }
}
