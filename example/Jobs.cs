// The job scenarios of the start, one method each.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.Example
{
    public static partial class Jobs
    {
        /// <summary>Job 2: block with a shield and a spear, Left Click, and print block, guard flag, the creature's health and a hand bone.</summary>
        public static int Guard()
        {
            // World.LoadPlugin builds a fresh "BepInEx_Manager" object and loads Plugin onto it
            // through the chainloader, so every job starts with its own plug-in instance.
            World.LoadPlugin();
            // Left Click is also the bash key; with a round shield the bash would take it (job 5).
            Plugin.BashEnabled.Value = false;
            // Each run spawns a new player and creature, holds block, taps Left Click and reports;
            // only this first tower-shield run decides the job's exit code.
            Console.WriteLine("-- Tower shield and spear, blocking, Left Click:");
            // guarded is true when the guard flag appeared in the player's ZDO in at least one of
            // the 60 frames after the click; Guard returns 0 only then.
            bool guarded = Thrust("ShieldWoodTower");
            Console.WriteLine("-- Round shield and spear:");
            Thrust("ShieldWood");
            // Listing "ShieldWood" in ExtraTowers makes the round shield count as a tower for the
            // third run; the value is reset to "" right after, so later runs use the plain list
            // again.
            Plugin.ExtraTowers.Value = "ShieldWood";
            Console.WriteLine("-- Round shield listed in AdditionalTowerPrefabs:");
            Thrust("ShieldWood");
            Plugin.ExtraTowers.Value = "";
            // With the section switched off, the tower-shield run shows the plug-in staying out of
            // the way; Enabled is turned back on before the next case needs it.
            Plugin.Enabled.Value = false;
            Console.WriteLine("-- \"1 - Tower Spear\" Enabled = false:");
            Thrust("ShieldWoodTower");
            Plugin.Enabled.Value = true;
            Console.WriteLine("-- Guard ends when the spear is taken off mid-thrust:");
            // keep: true returns the player after 10 frames with Mouse1 still held and nothing
            // destroyed, so the thrust is still under way when the spear comes off on the next
            // line.
            Player player = Thrust("ShieldWoodTower", keep: true, frames: 10);
            player.UnequipItem(player.GetCurrentWeapon());
            // One frame gives the plug-in a chance to react to the unequip before the guard state
            // and flag are printed.
            World.Step();
            Console.WriteLine($"   spear off: guard active {GuardCombat.Active(player)}, flag {Flag(player)}");
            // The keep path skipped Thrust's own clean-up, so the player is destroyed here.
            UnityEngine.Object.Destroy(player.gameObject);
            Console.WriteLine("-- Observer: a second player's owner writes blocking and the guard flag into its ZDO:");
            // Owner 2 makes Spawn create this player while ZDOMan.SessionID is 2 instead of the
            // current session, so the local player's logic does not drive it and only its ZDO
            // values do.
            Player other = World.Spawn<Player>("Observed", new Vector3(4f, 0f, 0f), Vector3.forward, 2, "ShieldWoodTower", "SpearFlint");
            World.Step(3);
            // The hand position after three settled frames is the baseline for the comparison
            // printed below.
            Vector3 before = Hand(other);
            ZDO zdo = GuardCombat.View(other).GetZDO();
            // Writes the two values an owning client would write, the "blocking" bool and the
            // guard flag, then allows 15 frames for the pose to follow them.
            zdo.Set("blocking".GetStableHashCode(), true);
            zdo.Set(GuardCombat.GuardHash, true);
            World.Step(15);
            Console.WriteLine($"   right hand before {before}, while guarded {Hand(other)}");
            // Exit code: 0 when the first tower-shield run raised the guard flag, otherwise 1.
            return guarded ? 0 : 1;
        }

        /// <summary>
        /// Shared between the two Thrust overloads: the three-argument version fills it during its
        /// frame loop, and the two-argument wrapper reads it after that call returns null.
        /// </summary>
        static bool guardSeen;

        /// <summary>
        /// Runs the full 60-frame thrust with clean-up and hands back only whether the guard flag
        /// was ever seen.
        /// </summary>
        static bool Thrust(string shield) { Thrust(shield, false, 60); bool seen = guardSeen; return seen; }

        /// <summary>
        /// Spawns a player with the given shield and a flint spear and a Greyling 1.5 m ahead
        /// facing back. It holds block for 5 frames, taps Left Click over one frame and steps
        /// frames, printing every 15th. With frames 60 that prints at t=0.3, 0.6, 0.9 and 1.2 s.
        /// </summary>
        static Player Thrust(string shield, bool keep, int frames)
        {
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, shield, "SpearFlint");
            // Each spawn replaces m_localPlayer, so the newest player is always the local one.
            Player.m_localPlayer = player;
            Humanoid target = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 1.5f), Vector3.back);
            // The target is set sleeping, so the health readings measure the player's thrust
            // against a creature that is not acting.
            target.GetComponent<MonsterAI>().m_sleeping = true;
            // Mouse1 is held as the block key; five frames let blocking settle before the first
            // reading.
            Input.Press(KeyCode.Mouse1);
            World.Step(5);
            // ready is the right-hand position while blocking, before the thrust, for comparison
            // with the hand printed during the loop.
            Vector3 ready = Hand(player);
            Console.WriteLine($"   blocking {player.IsBlocking()}, creature health {target.GetHealth()}, right hand {ready}");
            // The attack click is pressed for exactly one frame and then released, so the loop
            // below watches what the single click started.
            Input.Press(KeyCode.Mouse0);
            World.Step();
            Input.Release(KeyCode.Mouse0);
            // Cleared right before the loop so a flag from an earlier run cannot carry over.
            guardSeen = false;
            for (int i = 1; i <= frames; i++)
            {
                World.Step();
                // OR-accumulated: a flag that is true in any single frame counts, even if it is
                // cleared again before the loop ends.
                guardSeen |= Flag(player);
                // Every 15th frame, i*Dt gives the elapsed time, for example 15 * 0.02 = 0.3 s.
                if (i % 15 == 0)
                    Console.WriteLine($"   t={i * World.Dt:F1}s attacking {player.InAttack()}, blocking {player.IsBlocking()}, guard flag {Flag(player)}, creature health {target.GetHealth()}, right hand {Hand(player)}");
            }
            // The target is removed on both paths; only the player can outlive the call.
            UnityEngine.Object.Destroy(target.gameObject);
            // On keep the caller gets the player with block still pressed and must destroy it
            // itself.
            if (keep) return player;
            // Releases block and removes the player, then steps one more frame after the destroy
            // before returning null.
            Input.Release(KeyCode.Mouse1);
            UnityEngine.Object.Destroy(player.gameObject);
            World.Step();
            return null;
        }

        /// <summary>
        /// Reads the guard bool stored under GuardCombat.GuardHash in the character's ZDO; the
        /// observer case and the load job use it the same way.
        /// </summary>
        static bool Flag(Humanoid h) => GuardCombat.View(h).GetZDO().GetBool(GuardCombat.GuardHash);
        /// <summary>
        /// World position of the right-hand bone that World.Skeleton attached to VisEquipment.
        /// </summary>
        static Vector3 Hand(Humanoid h) => h.GetComponent<VisEquipment>().m_rightHand.position;

        /// <summary>Job 3: plant a tower shield with block + E, let it take hits until it falls, pick it up, plant it again, and try the mistakes.</summary>
        public static int Cover()
        {
            // The player carries only the tower shield, which Spawn equips.
            World.LoadPlugin();
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower");
            Player.m_localPlayer = player;
            Console.WriteLine("-- Block + E with a tower shield on flat ground:");
            // Plant returns null when no new cover appears, and the job then fails with 1 before
            // any later case runs.
            MobileCover.CoverWorld cover = Plant(player);
            if (!cover) return 1;
            // The hover text is flattened to one line by turning each newline into " | ".
            Console.WriteLine("   hover: " + cover.GetComponent<ItemDrop>().GetHoverText().Replace("\n", " | "));
            Console.WriteLine("-- A creature swings a sword at the player from beyond the cover:");
            // The sword-wielding Greyling stands 2.3 m ahead, on the far side of the cover, and
            // gets 1.2 s to attack before it is removed.
            Humanoid greyling = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 2.3f), Vector3.back, 0, "SwordIron");
            World.Seconds(1.2f);
            UnityEngine.Object.Destroy(greyling.gameObject);
            Console.WriteLine($"   player health {player.GetHealth()}; {CoverState(cover)}");
            Console.WriteLine("-- An arrow from beyond at the player standing right behind the cover:");
            // Moving the player to z 0.72 puts it just behind the cover for the arrow case; it
            // goes back to the origin after the arrow.
            player.transform.position = new Vector3(0f, 0f, 0.72f);
            // A bare projectile 8 m ahead at chest height flying at 40 m/s toward the player needs
            // about 0.2 s to arrive, so the 0.5 s wait covers the whole flight.
            var arrow = new GameObject("Arrow");
            arrow.transform.position = new Vector3(0f, 1.1f, 8f);
            Projectile projectile = arrow.AddComponent<Projectile>();
            projectile.m_damage = new DamageTypes { m_pierce = 12f };
            projectile.Setup(null, new Vector3(0f, 0f, -40f));
            World.Seconds(0.5f);
            Console.WriteLine($"   player health {player.GetHealth()}; {CoverState(cover)}");
            player.transform.position = Vector3.zero;
            Console.WriteLine("-- Fire blasts beyond the cover until it falls, then one more:");
            // At most 8 fire blasts, stopping as soon as the cover no longer stands. Each centre
            // (0, 0.9, 2.5) is about 2.66 m from the player's origin, inside the 3 m radius, so
            // the player's health shows what the cover held back.
            for (int i = 0; i < 8 && cover.Standing; i++) Blast(new Vector3(0f, 0.9f, 2.5f));
            Console.WriteLine($"   player health {player.GetHealth()}; {CoverState(cover)}");
            // The extra blast after the fall gives a health reading without the cover in the way.
            Blast(new Vector3(0f, 0.9f, 2.5f));
            Console.WriteLine($"   after it fell: player health {player.GetHealth()}");
            Console.WriteLine("-- E on the cover (not blocking) picks it up; block + E plants it again:");
            // All keys are released first, because E picks the cover up only while the player is
            // not blocking.
            Input.ReleaseAll();
            // Looking down and ahead points the player at the cover lying on the ground in front.
            player.SetLookDir(new Vector3(0f, -0.6f, 1f).normalized);
            World.Tap(KeyCode.E);
            // The shield is looked up by m_name; a null result is shown by the "back in inventory"
            // value, and the ?. keeps the durability print from throwing.
            ItemDrop.ItemData shield = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower");
            Console.WriteLine($"   covers left {MobileCover.CoverWorld.Instances.Count}; shield back in inventory {shield != null}, durability {shield?.m_durability}");
            player.EquipItem(shield);
            player.SetLookDir(Vector3.forward);
            World.Seconds(1f);
            Plant(player);
            Console.WriteLine("-- 9 s after the last hit it has partly recovered (wear record on the item):");
            // This wait, together with the 1 s wait and the frames of the earlier steps, gives
            // about 9 s since the last blast before Plant prints the cover state again.
            World.Seconds(7.5f);
            Plant(player);
            // Each mistake spawns its own player, so the one used so far is removed first.
            UnityEngine.Object.Destroy(player.gameObject);
            Console.WriteLine("-- Mistakes:");
            Mistake("round shield", Vector3.zero, "ShieldWood");
            // The ground box spans -100 to 100 along z, so a player at z 99.5 has only 0.5 m of
            // ground ahead.
            Mistake("no ground ahead (at the edge of the world)", new Vector3(0f, 0f, 99.5f), "ShieldWoodTower");
            // The ramp is a thin box on the terrain layer, tilted 35 degrees about x and placed
            // 1.2 m ahead of the player spawned at (10, 0, 0) in the next case.
            var ramp = new GameObject("Ramp") { layer = LayerMask.NameToLayer("terrain") };
            ramp.transform.position = new Vector3(10f, 0f, 1.2f);
            ramp.transform.rotation = Quaternion.Euler(-35f, 0f, 0f);
            ramp.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            Mistake("a 35 degree slope ahead", new Vector3(10f, 0f, 0f), "ShieldWoodTower");
            // broken sets the shield's durability to 0 before the plant attempt.
            Mistake("a broken shield", new Vector3(20f, 0f, 0f), "ShieldWoodTower", broken: true);
            // After the first successful plant the job returns 0 whatever the later cases print.
            return 0;
        }

        /// <summary>
        /// Holds block for 3 frames, taps E, allows 30 frames and releases block. Success is judged
        /// only by growth of CoverWorld.Instances, and the newest cover is taken from the end of
        /// the list.
        /// </summary>
        static MobileCover.CoverWorld Plant(Player player)
        {
            int before = MobileCover.CoverWorld.Instances.Count;
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(KeyCode.E);
            World.Step(30);
            Input.Release(KeyCode.Mouse1);
            if (MobileCover.CoverWorld.Instances.Count == before) { Console.WriteLine("   nothing planted"); return null; }
            MobileCover.CoverWorld cover = MobileCover.CoverWorld.Instances[^1];
            Console.WriteLine($"   planted at {cover.transform.position}; left hand empty {player.GetLeftItem() == null}; {CoverState(cover)}");
            return cover;
        }

        /// <summary>
        /// Formats the cover's ZDO state: the Standing and Fallen constants by name, any other
        /// value as its raw number, then stability over capacity and the shield item's durability,
        /// each to at most one decimal.
        /// </summary>
        static string CoverState(MobileCover.CoverWorld cover)
        {
            ZDO zdo = cover.GetComponent<ZNetView>().GetZDO();
            int state = zdo.GetInt(MobileCover.CoverKeys.State);
            return $"cover {(state == MobileCover.CoverRules.Standing ? "Standing" : state == MobileCover.CoverRules.Fallen ? "Fallen" : state.ToString())}, stability {zdo.GetFloat(MobileCover.CoverKeys.Stability):0.#}/{zdo.GetFloat(MobileCover.CoverKeys.Capacity):0.#}, shield durability {cover.GetComponent<ItemDrop>().m_itemData.m_durability:0.#}";
        }

        /// <summary>
        /// A temporary area-effect object with 3 m radius and 30 fire damage exists for two frames
        /// and is then destroyed.
        /// </summary>
        static void Blast(Vector3 at)
        {
            var blast = new GameObject("Blast");
            blast.transform.position = at;
            Aoe aoe = blast.AddComponent<Aoe>();
            aoe.m_radius = 3f;
            aoe.m_damage = new DamageTypes { m_fire = 30f };
            World.Step(2);
            UnityEngine.Object.Destroy(blast);
        }

        /// <summary>
        /// The MessageHud.Shown count taken before the attempt tells whether the failed plant
        /// produced any message.
        /// </summary>
        static void Mistake(string what, Vector3 at, string shield, bool broken = false)
        {
            Player player = World.Spawn<Player>("Viking", at, Vector3.forward, 0, shield);
            Player.m_localPlayer = player;
            // broken zeroes the durability of the left-hand item, the shield Spawn just equipped.
            if (broken) player.GetLeftItem().m_durability = 0f;
            int shown = MessageHud.instance.Shown.Count;
            Console.WriteLine("   " + what + ":");
            Plant(player);
            if (MessageHud.instance.Shown.Count == shown) Console.WriteLine("   no message (E stays the use key)");
            UnityEngine.Object.Destroy(player.gameObject);
        }
        /// <summary>Job 5: block with a round shield and press BashKey with creatures around; then the cooldown, the cap, cover, the mistakes and a remote player's bash.</summary>
        public static int BashJob()
        {
            // The player carries the tower shield, the round shield and a sword, equipped by Spawn
            // in that order; the header below names the round shield and sword as the ones held.
            World.LoadPlugin();
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower", "ShieldWood", "SwordIron");
            Player.m_localPlayer = player;
            // Three sleeping Greylings stand 1.5 to 1.8 m ahead and one 1.5 m behind, so a hit on
            // the one behind would show in the health lines.
            Humanoid[] creatures =
            {
                Sleeper("Greyling A", new Vector3(0f, 0f, 1.5f)), Sleeper("Greyling B", new Vector3(0.8f, 0f, 1.6f)),
                Sleeper("Greyling C", new Vector3(-0.8f, 0f, 1.8f)), Sleeper("Greyling behind", new Vector3(0f, 0f, -1.5f)),
            };
            Console.WriteLine($"-- Round shield and sword, blocking, {Plugin.BashKey.Value} (MaxTargets {Plugin.BashMaxTargets.Value}):");
            // The number of creatures whose health dropped in this first bash decides the exit
            // code.
            int bashes = BashOnce(player, creatures, true);
            Console.WriteLine("-- Again at once, within the cooldown (no bash; the sword's own swing goes ahead):");
            // Called again at once, so the bash cooldown from the first run is still running.
            BashOnce(player, creatures, false);
            // MaxTargets is lowered to 2 and a full cooldown is waited out before the next bash.
            Plugin.BashMaxTargets.Value = 2;
            World.Seconds(Plugin.BashCooldown.Value);
            Console.WriteLine("-- After the cooldown, with MaxTargets 2:");
            BashOnce(player, creatures, false);
            // MaxTargets is set to 3 and all four creatures are removed, then another cooldown
            // passes before the cover case.
            Plugin.BashMaxTargets.Value = 3;
            foreach (Humanoid c in creatures) UnityEngine.Object.Destroy(c.gameObject);
            World.Seconds(Plugin.BashCooldown.Value);

            Console.WriteLine("-- A planted tower shield between the player and a creature:");
            // The tower shield is equipped only to plant it, and the round shield is put back for
            // the bash.
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower"));
            Plant(player);
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWood"));
            // The creature stands 2 m ahead, on the far side of the cover.
            Humanoid hidden = Sleeper("Greyling beyond the cover", new Vector3(0f, 0f, 2f));
            World.Seconds(Plugin.BashCooldown.Value);
            BashOnce(player, new[] { hidden }, false);
            UnityEngine.Object.Destroy(hidden.gameObject);
            // The cover planted above is the only one, so index 0 is removed.
            UnityEngine.Object.Destroy(MobileCover.CoverWorld.Instances[0].gameObject);
            World.Seconds(Plugin.BashCooldown.Value);

            Humanoid target = Sleeper("Greyling", new Vector3(0f, 0f, 1.5f));
            Console.WriteLine("-- Mistakes: not blocking");
            // The bash key is tapped without block held, and one second later the target's health
            // and the running bash are printed.
            World.Tap(Plugin.BashKey.Value);
            World.Seconds(1f);
            Console.WriteLine($"   health {target.GetHealth()}, bash running {Bashing.Bash.Local.Active}");
            Console.WriteLine("-- without a shield (no bash; the sword's own swing goes ahead)");
            // The round shield is kept so it can be re-equipped after the unshielded attempt.
            ItemDrop.ItemData round = player.GetLeftItem();
            player.UnequipItem(round);
            BashOnce(player, new[] { target }, false);
            player.EquipItem(round);
            Console.WriteLine("-- with too little stamina");
            // UseStamina with the current stamina minus 2 leaves the player with 2 stamina.
            player.UseStamina(player.GetStamina() - 2f);
            BashOnce(player, new[] { target }, false);
            UnityEngine.Object.Destroy(target.gameObject);

            Console.WriteLine("-- Another player's owner raises its bash counter in its ZDO:");
            // Owner 2 spawns this player while ZDOMan.SessionID is 2, as in the guard observer
            // case.
            Player other = World.Spawn<Player>("Other", new Vector3(5f, 0f, 0f), Vector3.forward, 2, "ShieldWood", "SwordIron");
            World.Step(3);
            RemoteBash(other);
            // The same remote increment is repeated with ShowOthers off; the setting is not
            // restored.
            Plugin.ShowOthers.Value = false;
            Console.WriteLine("-- The same with \"6 - Multiplayer\" ShowOthers = false:");
            RemoteBash(other);
            // Exit code: 0 when the first bash hit at least one creature.
            return bashes > 0 ? 0 : 1;
        }

        /// <summary>
        /// Spawns a creature facing back toward the origin and sets it sleeping.
        /// </summary>
        static Humanoid Sleeper(string name, Vector3 at)
        {
            Humanoid h = World.Spawn<Humanoid>(name, at, Vector3.back);
            h.GetComponent<MonsterAI>().m_sleeping = true;
            return h;
        }

        /// <summary>
        /// World position of the left-hand bone, where the shield is held.
        /// </summary>
        static Vector3 LeftHand(Humanoid h) => h.GetComponent<VisEquipment>().m_leftHand.position;

        /// <summary>Blocks, presses BashKey once, and prints stamina, skill, the shield hand during the bash and each creature after it.</summary>
        static int BashOnce(Player player, Humanoid[] creatures, bool showHand)
        {
            // Records stamina, Blocking skill factor, each creature's health and the shield hand
            // after 3 frames of block, taps BashKey, checks the hand 4 frames later, lets 0.6 s
            // pass and releases block.
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            float stamina = player.GetStamina(), skill = player.GetSkillFactor(Skills.SkillType.Blocking);
            float[] health = Array.ConvertAll(creatures, c => c.GetHealth());
            Vector3 hand = LeftHand(player);
            World.Tap(Plugin.BashKey.Value);
            World.Step(4);
            if (showHand) Console.WriteLine($"   left hand before {hand}, during the bash {LeftHand(player)}");
            World.Seconds(0.6f);
            Input.Release(KeyCode.Mouse1);
            // The skill factor is printed times 100, so a factor of 0.05 shows as level 5.
            Console.WriteLine($"   stamina {stamina:0.#} -> {player.GetStamina():0.#}, Blocking skill level {skill * 100f:0} -> {player.GetSkillFactor(Skills.SkillType.Blocking) * 100f:0}");
            int hits = 0;
            for (int i = 0; i < creatures.Length; i++)
            {
                // A hit is counted for each creature whose health is below its value before the
                // tap; one that was not damaged adds nothing.
                if (creatures[i].GetHealth() < health[i]) hits++;
                Console.WriteLine($"   {creatures[i].m_name}: health {health[i]:0.#} -> {creatures[i].GetHealth():0.#}, at {creatures[i].transform.position}");
            }
            return hits;
        }

        /// <summary>
        /// Raises the integer under the bash key in the other player's ZDO by one, as its owner
        /// would, and prints the left hand before and 8 frames after. It then waits a second.
        /// </summary>
        static void RemoteBash(Player other)
        {
            ZDO zdo = GuardCombat.View(other).GetZDO();
            Vector3 hand = LeftHand(other);
            zdo.Set("Garravia.ShieldTactics.bash".GetStableHashCode(), zdo.GetInt("Garravia.ShieldTactics.bash".GetStableHashCode()) + 1);
            World.Step(8);
            Console.WriteLine($"   its left hand before {hand}, 8 frames later {LeftHand(other)}");
            World.Seconds(1f);
        }

        /// <summary>Job 4: block with a round shield, Q against a facing creature, push it, and print both sides until the clash ends.</summary>
        public static int Clash()
        {
            World.LoadPlugin();
            // The inventory holds three shields and a sword; the round shield is equipped by Spawn
            // after the tower shield and buckler and is the one the first case uses.
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower", "ShieldBronzeBuckler", "ShieldWood", "SwordIron");
            Player.m_localPlayer = player;
            Humanoid foe = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 1.2f), Vector3.back);
            Console.WriteLine("-- Round shield, blocking, Q against an awake Greyling 1.2 m ahead, holding W:");
            // The hand is taken relative to the player's position, so the comparison in the loop
            // still holds while W moves the player.
            Vector3 hand = LeftHand(player) - player.transform.position;
            // locked, from this first Lock, decides the exit code.
            bool locked = Lock(player, foe);
            Input.Press(KeyCode.W);
            // While the clash token stays set, each round presses Left Click for up to 25 frames,
            // leaving early if the clash ends, and prints both positions. If Lock failed, the loop
            // never runs.
            while (Locked(player))
            {
                Input.Press(KeyCode.Mouse0);
                for (int i = 0; i < 25 && Locked(player); i++) World.Step();
                Input.Release(KeyCode.Mouse0);
                Console.WriteLine($"   player {player.transform.position} stamina {player.GetStamina():0.#}, Greyling {foe.transform.position}; attacking {player.InAttack()}, shield hand {LeftHand(player) - player.transform.position} (before {hand})");
            }
            Console.WriteLine($"   clash {Locked(player)}, player staggered {player.IsStaggering()}");
            Input.ReleaseAll();
            // 14 s, about 700 frames, pass with no keys held before the next Lock.
            World.Seconds(14f);
            Console.WriteLine("-- A hit on the Greyling breaks the clash:");
            Lock(player, foe);
            // Direct damage of 5 slash on the Greyling while the clash holds, then one frame
            // before the clash state is read.
            foe.Damage(new HitData { m_damage = new DamageTypes { m_slash = 5f }, m_dir = Vector3.forward });
            World.Step();
            Console.WriteLine($"   clash {Locked(player)}, Greyling health {foe.GetHealth()}");
            World.Seconds(1f);
            Console.WriteLine("-- Releasing block lets go without penalty:");
            // Lock leaves block held, and ReleaseAll lets go of it right after the clash starts.
            Lock(player, foe);
            Input.ReleaseAll();
            World.Step(2);
            Console.WriteLine($"   clash {Locked(player)}, player staggered {player.IsStaggering()}");
            World.Seconds(1f);

            Console.WriteLine("-- Mistakes: Q while not blocking");
            World.Tap(KeyCode.Q); World.Step(3);
            Console.WriteLine($"   clash {Locked(player)}");
            // Each of the other two shields is equipped in turn and tried, and block is released
            // after each.
            foreach (string shield in new[] { "ShieldWoodTower", "ShieldBronzeBuckler" })
            {
                Console.WriteLine($"-- {shield}");
                player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == shield));
                Lock(player, foe);
                Input.ReleaseAll();
            }
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWood"));
            Console.WriteLine("-- no creature in front (the Greyling 3 m away)");
            // The Greyling is set sleeping while it is placed 3 m ahead, instead of Lock's 1.2 m,
            // and woken again after the attempt.
            foe.GetComponent<MonsterAI>().m_sleeping = true;
            Input.Press(KeyCode.Mouse1); World.Step(3);
            foe.transform.position = player.transform.position + player.GetLookDir() * 3f;
            World.Tap(KeyCode.Q); World.Step(2);
            Console.WriteLine($"   clash {Locked(player)}");
            Input.ReleaseAll();
            foe.GetComponent<MonsterAI>().m_sleeping = false;
            Console.WriteLine("-- a tamed Greyling");
            // The "tamed" bool in the Greyling's ZDO is set for this one attempt and cleared again
            // right after it.
            GuardCombat.View(foe).GetZDO().Set("tamed".GetStableHashCode(), true);
            Lock(player, foe); Input.ReleaseAll();
            GuardCombat.View(foe).GetZDO().Set("tamed".GetStableHashCode(), false);
            Console.WriteLine("-- a boss");
            // m_boss is set for one attempt and cleared again.
            foe.m_boss = true;
            Lock(player, foe); Input.ReleaseAll();
            foe.m_boss = false;
            Console.WriteLine("-- \"4 - Shield Clash\" Enabled = false");
            // The clash module's Enabled setting is switched off for the last attempt and left
            // off.
            ShieldClash.ClashModule.Enabled.Value = false;
            Lock(player, foe); Input.ReleaseAll();
            return locked ? 0 : 1;
        }

        /// <summary>
        /// The clash token is a string in the character's ZDO; "" is returned when none is stored,
        /// and Locked treats any non-empty token as an active clash.
        /// </summary>
        static string Token(Character c) => GuardCombat.View(c).GetZDO().GetString(ShieldClash.ClashKeys.Token, "");
        static bool Locked(Player player) => Token(player) != "";

        /// <summary>Holds block, taps Q and prints whether both sides carry the same clash token.</summary>
        static bool Lock(Player player, Humanoid foe)
        {
            // The foe is first moved 1.2 m along the player's look direction. Then block is held
            // for 3 frames, the main key of the clash activation setting is tapped and 2 frames
            // pass. Success needs a non-empty token that is equal on both sides. Block is left
            // held for the caller to release.
            foe.transform.position = player.transform.position + player.GetLookDir() * 1.2f;
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(ShieldClash.ClashModule.ActivationKey.Value.MainKey);
            World.Step(2);
            bool locked = Locked(player) && Token(player) == Token(foe);
            // ServerLocked is read from the ClashAgent on the Greyling.
            Console.WriteLine($"   clash {locked}, Greyling AI held {foe.GetComponent<ShieldClash.ClashAgent>().ServerLocked}");
            return locked;
        }
        /// <summary>Job 6: loads the ShieldBash stand-in before the plug-in; prints who takes the attack click and the add-on's key, its push past cover, and the plug-in without it.</summary>
        public static int Compat()
        {
            // The add-on is loaded onto its own manager object before the plug-in, so it is
            // already registered when Plugin loads and checks for it.
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.Load<ShieldBash.ShieldBashPlugin>(manager);
            Plugin plugin = World.LoadPlugin();
            Console.WriteLine("ShieldBash detected: " + Plugin.ShieldBashLoaded);
            // Lists the names of the add-on's Bash methods that carry a Harmony patch owned by
            // this plug-in.
            Console.WriteLine("Patched in ShieldBash.Bash: " + string.Join(", ", PatchedAddOn()));
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower", "ShieldWood", "SwordIron", "SpearFlint");
            Player.m_localPlayer = player;
            // The tower shield is equipped last; the spear came after the other shield and the
            // sword in Spawn's order.
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower"));
            Humanoid target = Sleeper("Greyling", new Vector3(0f, 0f, 1.5f));
            Console.WriteLine($"-- Tower shield and spear, blocking, Left Click (ShieldBash key {ShieldBash.ShieldBashPlugin.BashKey.Value}):");
            // spear is true only when Left Click gave the add-on no new hits and the creature
            // still lost health.
            bool spear = AddOnRound(player, target, KeyCode.Mouse0) == 0 && target.GetHealth() < target.GetMaxHealth();
            // With the add-on's key on Mouse3, Mouse3 is tapped and then Left Click one frame
            // later, while the add-on's bash may still run; the key is set to Mouse1 afterwards.
            ShieldBash.ShieldBashPlugin.BashKey.Value = KeyCode.Mouse3;
            Console.WriteLine("-- ShieldBash key on Mouse3: Mouse3, then Left Click while its bash runs:");
            AddOnRound(player, target, KeyCode.Mouse3, KeyCode.Mouse0);
            ShieldBash.ShieldBashPlugin.BashKey.Value = KeyCode.Mouse1;
            // The sword goes in before the round shield for the third round.
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "SwordIron"));
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWood"));
            Console.WriteLine("-- Round shield and sword, blocking, Left Click:");
            // hits must be exactly 1 for the job to return 0.
            int hits = AddOnRound(player, target, KeyCode.Mouse0);
            UnityEngine.Object.Destroy(target.gameObject);

            Console.WriteLine("-- A planted tower shield between the player and a creature:");
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower"));
            Plant(player);
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWood"));
            // The creature stands 1.9 m ahead, beyond the cover just planted.
            Humanoid hidden = Sleeper("Greyling beyond the cover", new Vector3(0f, 0f, 1.9f));
            AddOnRound(player, hidden, KeyCode.Mouse0);
            // Shows whether CoverStrikeScope.Current is still set after the round ends.
            Console.WriteLine("   strike scope left open: " + (MobileCover.CoverStrikeScope.Current != null));
            UnityEngine.Object.Destroy(MobileCover.CoverWorld.Instances[0].gameObject);
            UnityEngine.Object.Destroy(hidden.gameObject);

            // Both manager objects are destroyed and the add-on's entry is removed from
            // Chainloader.PluginInfos by its id, so the next LoadPlugin finds the plug-in alone.
            Console.WriteLine("-- Without ShieldBash (the plug-in loaded again alone):");
            UnityEngine.Object.Destroy(manager);
            UnityEngine.Object.Destroy(plugin.gameObject);
            Chainloader.PluginInfos.Remove(ShieldBashCompatibility.PluginId);
            World.LoadPlugin();
            Console.WriteLine($"ShieldBash detected: {Plugin.ShieldBashLoaded}; patched in ShieldBash.Bash: {PatchedAddOn().Count()}");
            // A full cooldown passes before the plug-in's own bash is tried with a new sleeping
            // Greyling.
            World.Seconds(Plugin.BashCooldown.Value);
            Console.WriteLine($"   our bash, {Plugin.BashKey.Value}:");
            BashOnce(player, new[] { Sleeper("Greyling", new Vector3(0f, 0f, 1.5f)) }, false);
            // Exit code: 0 only when the spear round passed and the round shield round gave the
            // add-on exactly one new hit.
            return spear && hits == 1 ? 0 : 1;
        }

        /// <summary>
        /// Names of the patched methods declared on the add-on's Bash type whose Harmony patch
        /// owners include Plugin.Id; none are listed when the add-on is absent.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> PatchedAddOn() => Harmony.GetAllPatchedMethods()
            .Where(m => m.DeclaringType == typeof(ShieldBash.Bash) && Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).Select(m => m.Name);

        /// <summary>Blocks, taps the keys, and prints the add-on's hits, both bashes, the attack and the creature; returns the add-on's new hits.</summary>
        static int AddOnRound(Player player, Humanoid target, params KeyCode[] keys)
        {
            // Takes the add-on's Hits count, the target's health and the player's stamina after 3
            // frames of block. After each tap the attack and both bash flags are OR-ed in. After 1
            // s block is released and one more frame passes. The result is the Hits difference.
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            int hits = ShieldBash.Bash.Hits;
            float health = target.GetHealth(), stamina = player.GetStamina();
            bool attacked = false, bashed = false, ours = false;
            foreach (KeyCode key in keys)
            {
                World.Tap(key);
                attacked |= player.InAttack(); bashed |= ShieldBash.Bash.Active; ours |= Bashing.Bash.Local.Active;
            }
            World.Seconds(1f);
            Input.Release(KeyCode.Mouse1);
            World.Step();
            Console.WriteLine($"   ShieldBash bash {bashed}, hits +{ShieldBash.Bash.Hits - hits}; our bash {ours}; own attack {attacked}; stamina {stamina:0.#} -> {player.GetStamina():0.#}; {target.m_name} health {health:0.#} -> {target.GetHealth():0.#}");
            return ShieldBash.Bash.Hits - hits;
        }
    }
}
