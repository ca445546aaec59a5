// The job scenarios of the start, one method each.
using System;
using UnityEngine;

namespace ShieldTactics.Example
{
    public static partial class Jobs
    {
        /// <summary>Job 2: block with a shield and a spear, Left Click, and print block, guard flag, the creature's health and a hand bone.</summary>
        public static int Guard()
        {
            World.LoadPlugin();
            // Left Click is also the bash key; with a round shield the bash would take it (job 5).
            Plugin.BashEnabled.Value = false;
            Console.WriteLine("-- Tower shield and spear, blocking, Left Click:");
            bool guarded = Thrust("ShieldWoodTower");
            Console.WriteLine("-- Round shield and spear:");
            Thrust("ShieldWood");
            Plugin.ExtraTowers.Value = "ShieldWood";
            Console.WriteLine("-- Round shield listed in AdditionalTowerPrefabs:");
            Thrust("ShieldWood");
            Plugin.ExtraTowers.Value = "";
            Plugin.Enabled.Value = false;
            Console.WriteLine("-- \"1 - Tower Spear\" Enabled = false:");
            Thrust("ShieldWoodTower");
            Plugin.Enabled.Value = true;
            Console.WriteLine("-- Guard ends when the spear is taken off mid-thrust:");
            Player player = Thrust("ShieldWoodTower", keep: true, frames: 10);
            player.UnequipItem(player.GetCurrentWeapon());
            World.Step();
            Console.WriteLine($"   spear off: guard active {GuardCombat.Active(player)}, flag {Flag(player)}");
            UnityEngine.Object.Destroy(player.gameObject);
            Console.WriteLine("-- Observer: a second player's owner writes blocking and the guard flag into its ZDO:");
            Player other = World.Spawn<Player>("Observed", new Vector3(4f, 0f, 0f), Vector3.forward, 2, "ShieldWoodTower", "SpearFlint");
            World.Step(3);
            Vector3 before = Hand(other);
            ZDO zdo = GuardCombat.View(other).GetZDO();
            zdo.Set("blocking".GetStableHashCode(), true);
            zdo.Set(GuardCombat.GuardHash, true);
            World.Step(15);
            Console.WriteLine($"   right hand before {before}, while guarded {Hand(other)}");
            return guarded ? 0 : 1;
        }

        static bool guardSeen;

        static bool Thrust(string shield) { Thrust(shield, false, 60); bool seen = guardSeen; return seen; }

        static Player Thrust(string shield, bool keep, int frames)
        {
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, shield, "SpearFlint");
            Player.m_localPlayer = player;
            Humanoid target = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 1.5f), Vector3.back);
            target.GetComponent<MonsterAI>().m_sleeping = true;
            Input.Press(KeyCode.Mouse1);
            World.Step(5);
            Vector3 ready = Hand(player);
            Console.WriteLine($"   blocking {player.IsBlocking()}, creature health {target.GetHealth()}, right hand {ready}");
            Input.Press(KeyCode.Mouse0);
            World.Step();
            Input.Release(KeyCode.Mouse0);
            guardSeen = false;
            for (int i = 1; i <= frames; i++)
            {
                World.Step();
                guardSeen |= Flag(player);
                if (i % 15 == 0)
                    Console.WriteLine($"   t={i * World.Dt:F1}s attacking {player.InAttack()}, blocking {player.IsBlocking()}, guard flag {Flag(player)}, creature health {target.GetHealth()}, right hand {Hand(player)}");
            }
            UnityEngine.Object.Destroy(target.gameObject);
            if (keep) return player;
            Input.Release(KeyCode.Mouse1);
            UnityEngine.Object.Destroy(player.gameObject);
            World.Step();
            return null;
        }

        static bool Flag(Humanoid h) => GuardCombat.View(h).GetZDO().GetBool(GuardCombat.GuardHash);
        static Vector3 Hand(Humanoid h) => h.GetComponent<VisEquipment>().m_rightHand.position;

        public static int Cover() { Console.WriteLine("cover: not yet"); return 0; }
        public static int BashJob() { Console.WriteLine("bash: not yet"); return 0; }
        public static int Clash() { Console.WriteLine("clash: not yet"); return 0; }
        public static int Compat() { Console.WriteLine("compat: not yet"); return 0; }
    }
}
