// Stand-in for the separate "sysarel.ShieldBash" plug-in, which is not served: a plain shield
// bash with the members the compatibility code looks up (Bash.CanStart, BlockVanillaAttack,
// Active, DoHit, Push and the plug-in's static BashKey setting).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ShieldBash
{
    [BepInPlugin("sysarel.ShieldBash", "ShieldBash", "1.0.0")]
    public class ShieldBashPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> BashKey;
        private void Awake() => BashKey = Config.Bind("General", "BashKey", KeyCode.Mouse1, "Key that bashes while blocking.");

        private void Update()
        {
            Player p = Player.m_localPlayer;
            Bash.Tick(Time.deltaTime);
            if (p && Input.GetKeyDown(BashKey.Value) && Bash.CanStart(p)) Bash.Begin(p);
        }
    }

    public static class Bash
    {
        private static float timer;
        public static bool Active => timer > 0f;
        public static int Hits { get; private set; }

        public static bool CanStart(Player p) =>
            !Active && p.IsBlocking() && p.GetLeftItem() != null && p.GetLeftItem().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && p.HaveStamina(10f);

        /// <summary>While a bash runs, the game's own attack is held back.</summary>
        public static bool BlockVanillaAttack(Humanoid h, bool secondary) => Active && h == Player.m_localPlayer;

        internal static void Begin(Player p) { p.UseStamina(10f); timer = 0.6f; DoHit(p); }
        internal static void Tick(float dt) => timer = Mathf.Max(0f, timer - dt);

        /// <summary>Pushes every enemy within 2 m in front of the player.</summary>
        public static void DoHit(Player p)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                Vector3 d = c.transform.position - p.transform.position; d.y = 0f;
                if (c == p || c.IsDead() || !BaseAI.IsEnemy(p, c) || d.magnitude > 2f || Vector3.Angle(p.transform.forward, d) > 60f) continue;
                Push(p, c, d.normalized);
            }
        }

        public static void Push(Player p, Character c, Vector3 dir)
        {
            Hits++;
            c.Damage(new HitData { m_damage = new DamageTypes { m_blunt = 5f }, m_dir = dir, m_point = c.GetCenterPoint(), m_pushForce = 30f, m_attacker = p.GetZDOID() });
        }
    }
}
