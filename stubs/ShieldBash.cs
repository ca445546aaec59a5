// Stand-in for the separate "sysarel.ShieldBash" plug-in, which is not served: a plain shield
// bash with the members the compatibility code looks up (Bash.CanStart, BlockVanillaAttack,
// Active, DoHit, Push and the plug-in's static BashKey setting). On Mouse1, the block button, the
// bash goes out on the attack click made while blocking; on any other key, on that key.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShieldBash
{
    [BepInPlugin("sysarel.ShieldBash", "ShieldBash", "1.0.0")]
    public class ShieldBashPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> BashKey;
        private Harmony harmony;

        private void Awake()
        {
            BashKey = Config.Bind("General", "BashKey", KeyCode.Mouse1, "Key that bashes while blocking.");
            harmony = new Harmony("sysarel.ShieldBash");
            harmony.CreateClassProcessor(typeof(Bash)).Patch();
        }

        private void OnDestroy() => harmony?.UnpatchAll("sysarel.ShieldBash");

        private void Update()
        {
            Player p = Player.m_localPlayer;
            Bash.Tick(Time.deltaTime);
            if (p && !Bash.OnAttack && Input.GetKeyDown(BashKey.Value) && Bash.CanStart(p)) Bash.Begin(p);
        }
    }

    [HarmonyPatch]
    public static class Bash
    {
        private static float timer;
        public static bool Active => timer > 0f;
        public static int Hits { get; private set; }

        public static bool CanStart(Player p) =>
            !Active && p.IsBlocking() && p.GetLeftItem() != null && p.GetLeftItem().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && p.HaveStamina(10f);

        internal static bool OnAttack => ShieldBashPlugin.BashKey.Value == KeyCode.Mouse1;

        /// <summary>While a bash runs, and on the attack click that bashes, the game's own attack is held back.</summary>
        public static bool BlockVanillaAttack(Humanoid h, bool secondary) =>
            h == Player.m_localPlayer && (Active || OnAttack && !secondary && h.IsBlocking());

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPrefix]
        private static bool StartAttackPrefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (OnAttack && !secondaryAttack && __instance == Player.m_localPlayer && CanStart(Player.m_localPlayer)) Begin(Player.m_localPlayer);
            if (!BlockVanillaAttack(__instance, secondaryAttack)) return true;
            __result = false;
            return false;
        }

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
