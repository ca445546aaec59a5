// Stand-in for the game's items: ItemDrop with ItemData/SharedData, Inventory, ObjectDB,
// EffectList, Skills, HitData and Attack (a melee attack that hits characters in front).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8 }
    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> progress = new Dictionary<SkillType, float>();
    public float GetLevel(SkillType t) => levels.TryGetValue(t, out float l) ? l : 0f;
    /// <summary>Experience adds up; a level is gained each time it passes the next level's need.</summary>
    public void RaiseSkill(SkillType t, float factor)
    {
        float p = (progress.TryGetValue(t, out float v) ? v : 0f) + factor;
        float level = GetLevel(t);
        for (float need = Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f; p >= need && level < 100f; need = Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f) { p -= need; level++; }
        levels[t] = level; progress[t] = p;
    }
}

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() { GameObject g = ZNetScene.instance.FindInstance(m_attacker); return g ? g.GetComponent<Character>() : null; }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        // Every prefab is instantiated at the given pose, while baseParent, scale and variant are
        // ignored. The game's effect list, by contrast, can parent, scale and filter its effects
        // by variant.
        foreach (GameObject prefab in m_effectPrefabs) made.Add(UnityEngine.Object.Instantiate(prefab, basePos, baseRot));
        return made.ToArray();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public int m_capacity = 32;
    /// <summary>
    /// Capacity counts items, and an item that is already held is accepted again without a second
    /// entry. The game's inventory instead fills a grid of slots and merges stacks.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) { if (items.Count >= m_capacity) return false; if (!items.Contains(item)) items.Add(item); return true; }
    public bool RemoveItem(ItemDrop.ItemData item) => items.Remove(item);
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => items;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && i.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, TwoHandedWeapon = 14, Torch = 15 }
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public bool m_useDurability = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_blockPower = 10f, m_attackForce = 20f;
            public DamageTypes m_damages;
            public EffectList m_blockEffect = new EffectList();
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true, m_autoDestroy = true;
    private ZNetView m_nview;
    private float slowTimer, spawnTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        spawnTime = Time.time;
        if (m_nview && m_nview.IsValid()) Load();
    }

    private void Update()
    {
        slowTimer += Time.deltaTime;
        if (slowTimer < 1f) return;
        slowTimer = 0f;
        SlowUpdate();
    }

    /// <summary>Owner only: an auto-destroying drop left long enough is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_autoDestroy && Time.time - spawnTime > 3600f) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        foreach (var kv in new Dictionary<string, string>(m_itemData.m_customData)) m_itemData.m_customData[kv.Key] = zdo.GetString("data_" + kv.Key, kv.Value);
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("stack", m_itemData.m_stack);
        foreach (var kv in m_itemData.m_customData) zdo.Set("data_" + kv.Key, kv.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_itemData.m_shared.m_name + "\n[E] Pick up";

    /// <summary>Picks the drop up into the character's inventory.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !character.GetInventory().AddItem(m_itemData)) return false;
        Destroy(gameObject);
        return true;
    }

    /// <summary>Spawns the item's drop prefab at a pose and hands it a copy of the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public float m_attackOffset, m_attackHeight = 1f, m_attackRange = 1.8f, m_attackAngle = 90f, m_attackStamina = 10f, m_length = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private bool m_attackDone, m_abortAttack;
    private float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Spends stamina and plays the attack animation; false when the player is too tired.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character is Player p && !p.HaveStamina(m_attackStamina)) return false;
        (character as Player)?.UseStamina(m_attackStamina);
        m_character = character; m_weapon = weapon;
        Animator animator = character.GetComponentInChildren<Animator>();
        if (animator) animator.Play(m_attackAnimation);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (m_time >= m_length) m_attackDone = true;
    }
    public bool IsDone() => m_attackDone || m_abortAttack;

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Transform GetAttackOrigin() => m_character.transform;

    /// <summary>Hits every enemy in range within the attack's arc in front of the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform origin = GetAttackOrigin();
        Vector3 from = origin.position + Vector3.up * m_attackHeight + origin.right * m_attackOffset;
        // Targets come from a scan of all characters, tested only by flat distance and angle, so
        // only characters can be hit. The game's melee attack finds targets by physics overlap
        // with colliders and can strike other objects too.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.GetCenterPoint() - from; to.y = 0f;
            if (to.magnitude > m_attackRange + c.GetRadius() || Vector3.Angle(origin.forward, to) > m_attackAngle * 0.5f) continue;
            // The hit carries the weapon's base damages and push force unchanged. Unlike the game,
            // it applies no scaling by item quality or skill level.
            var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = c.GetCenterPoint(), m_dir = to.normalized, m_pushForce = m_weapon.m_shared.m_attackForce, m_attacker = m_character.GetZDOID(), m_skill = m_weapon.m_shared.m_skillType };
            c.Damage(hit);
        }
    }
}
