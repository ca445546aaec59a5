// Stand-in for the game's characters: Character (health, motion, damage over an RPC), Humanoid
// (equipment, attacks, blocking), Player (input, stamina, skills, messages), VisEquipment, BaseAI
// and MonsterAI, Projectile, Aoe, Localization, MessageHud, GameCamera and ZInput.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_flying;
    public float m_health = 100f, m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_turnSpeed = 300f;
    public int m_level = 1;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Animator m_animator;
    protected GameObject m_visual;
    protected bool m_run, m_walk, m_blocking;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward, m_pushForce;
    protected float m_staggerTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_visual = m_animator ? m_animator.gameObject : gameObject;
        m_lookDir = transform.forward;
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CustomFixedUpdate(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        UpdateMotion(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt) { if (!IsDead()) UpdateWalking(dt); }

    /// <summary>Turns toward the look direction and changes the body's velocity toward the wanted walk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        Vector3 look = m_lookDir; look.y = 0f;
        if (look.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), m_turnSpeed * dt);
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        if (IsBlocking() || IsStaggering()) speed *= IsStaggering() ? 0f : 0.5f;
        Vector3 wanted = Vector3.ClampMagnitude(m_moveDir, 1f) * speed + m_pushForce;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 10f * dt);
        Vector3 change = wanted - m_body.linearVelocity; change.y = 0f;
        m_body.AddForce(change, ForceMode.VelocityChange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        // Here only the total damage, less a frontal block, comes off the health. The game's own
        // damage handling also applies resistances, armor, stagger and effects.
        float damage = hit.GetTotalDamage();
        if (this is Humanoid h) damage = h.BlockDamage(hit, damage);
        SetHealth(GetHealth() - damage);
        if (hit.m_pushForce > 0f && m_body) { Vector3 d = hit.m_dir; d.y = 0f; m_pushForce += d.normalized * (hit.m_pushForce / Mathf.Max(1f, m_body.mass)); }
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public void SetHealth(float value) => m_nview.GetZDO().Set("health", Mathf.Max(0f, value));
    public float GetMaxHealth() => m_health;
    public bool IsDead() => GetHealth() <= 0f;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed".GetStableHashCode());
    public bool IsFlying() => m_flying;
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether the character is in water.
    /// </summary>
    public bool IsSwimming() => false;
    public virtual bool IsDebugFlying() => false;
    /// <summary>
    /// Ground is found here by a 0.4 m downward ray cast from 0.2 m up, not from the body's
    /// collision contacts as in the game.
    /// </summary>
    public bool IsOnGround() => Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, 0.4f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece"));
    public bool IsStaggering() => m_staggerTimer > 0f;
    /// <summary>A character is knocked back while a hit's push is still carrying it.</summary>
    public bool IsKnockedBack() => m_pushForce.sqrMagnitude > 0f;
    /// <summary>
    /// The direction is ignored and no animation plays in this stub. Only a one-second timer is
    /// set, which zeroes speed in UpdateWalking and makes CanMove false.
    /// </summary>
    public void Stagger(Vector3 forceDirection) { m_staggerTimer = 1f; m_moveDir = Vector3.zero; }
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool IsAttached() => false;
    public virtual bool CanMove() => !IsStaggering() && !IsDead();
    public int GetLevel() => m_level;
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public GameObject GetVisual() => m_visual;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    /// <summary>
    /// transitionTime is ignored, so the stored look direction changes at once; the game eases
    /// toward it over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem, m_leftItem;
    protected Attack m_currentAttack;
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public override bool InAttack() => m_currentAttack != null;

    /// <summary>A held block counts unless an attack, dodge, stagger or the like breaks it; observers read the owner's flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsBlocking()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return m_nview.GetZDO().GetBool("blocking".GetStableHashCode());
        return m_blocking && !InAttack() && !InDodge() && !IsEncumbered() && !InMinorAction() && !IsStaggering();
    }

    /// <summary>A blocked hit from the front loses the shield's block power and costs stamina.</summary>
    internal float BlockDamage(HitData hit, float damage)
    {
        if (!IsBlocking() || m_leftItem == null || Vector3.Dot(transform.forward, -hit.m_dir) < 0.3f) return damage;
        (this as Player)?.UseStamina(Mathf.Min(damage, 10f));
        return Mathf.Max(0f, damage - m_leftItem.m_shared.m_blockPower);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || !CanMove() || InMinorAction() || m_rightItem == null) return false;
        Attack attack = (secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack).Clone();
        if (string.IsNullOrEmpty(attack.m_attackAnimation) || !attack.Start(this, m_rightItem)) return false;
        m_currentAttack = attack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    /// <summary>
    /// triggerEquipEffects is ignored and no equip effects play. Any item that is not a shield goes
    /// to the right hand, with none of the game's two-handed or armor slots.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem); m_leftItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }
    private void SetupVisEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab ? m_leftItem.m_dropPrefab.name : "");
    }

    /// <summary>Takes the item out of the inventory and drops it in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        inventory.RemoveItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    private float m_stamina = 100f, m_staminaRegenTimer;
    private readonly Skills m_skills = new Skills();
    private GameObject m_hovering;

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; m_stamina = m_maxStamina; }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>The local player reads the keys (WASD, Shift run, Mouse0 attack, Mouse2 secondary, Mouse1 block, E use).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_staminaRegenTimer -= Time.deltaTime;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        m_nview.GetZDO().Set("blocking".GetStableHashCode(), IsBlocking());
        if (this != m_localPlayer || !TakeInput()) return;
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        if (Input.GetKey(KeyCode.A)) move += Vector3.left;
        Vector3 look = m_lookDir; look.y = 0f;
        move = (look.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(look) : Quaternion.identity) * move;
        SetControls(move, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0), Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2),
            Input.GetKeyDown(KeyCode.Mouse1), Input.GetKey(KeyCode.Mouse1), Input.GetKeyDown(KeyCode.Space), false, Input.GetKey(KeyCode.LeftShift), false);
        m_hovering = FindHover();
        if (ZInput.GetKeyDown(KeyCode.E) && m_hovering) Interact(m_hovering, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Only movement, run, the held block and the two attack presses are used. block, jump,
        // crouch, autoRun and dodge are ignored, though the game acts on jump, dodge and crouch.
        m_moveDir = movedir; m_run = run; m_blocking = blockHold;
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    private GameObject FindHover()
    {
        Vector3 eye = transform.position + Vector3.up * 1.6f;
        return Physics.Raycast(eye, m_lookDir, out RaycastHit hit, 3f, LayerMask.GetMask("item", "piece", "Default")) && hit.collider.GetComponentInParent<ItemDrop>() != null
            ? hit.collider.GetComponentInParent<ItemDrop>().gameObject : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Interact(GameObject go, bool hold, bool alt)
    {
        ItemDrop drop = go ? go.GetComponentInParent<ItemDrop>() : null;
        return drop && drop.Interact(this, hold, alt);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetLevel(skill) / 100f;
    public string GetPlayerName() => m_name;
    /// <summary>
    /// Always false in this stub; the game returns true while the player is in build mode.
    /// </summary>
    public bool InPlaceMode() => false;
    /// <summary>
    /// amount is ignored in this stub, so no count is shown beside the message as the game can
    /// show.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0) => MessageHud.instance.ShowMessage(type, msg);
}

public class VisEquipment : MonoBehaviour
{
    private int m_rightItem, m_leftItem;
    private GameObject m_rightItemInstance, m_leftItemInstance;
    public Transform m_rightHand, m_leftHand;
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetRightItem(string name) => Set(ref m_rightItem, ref m_rightItemInstance, m_rightHand, name);
    public void SetLeftItem(string name) => Set(ref m_leftItem, ref m_leftItemInstance, m_leftHand, name);

    /// <summary>Shows the item's model in the hand; the owner writes the hash, observers follow it.</summary>
    private void Set(ref int hash, ref GameObject instance, Transform hand, string name)
    {
        int next = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(hand == m_rightHand ? "RightItem" : "LeftItem", next);
        if (next == hash) return;
        hash = next;
        if (instance) Destroy(instance);
        instance = null;
        GameObject prefab = next != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(next) : null;
        if (prefab == null || hand == null) return;
        instance = new GameObject(prefab.name);
        instance.transform.SetParent(hand, false);
        // Only the first MeshFilter's mesh is copied, with a bare renderer and no materials or
        // child parts. The game shows the item's full model in the hand.
        MeshFilter model = prefab.GetComponentInChildren<MeshFilter>(true);
        if (model) { instance.AddComponent<MeshFilter>().sharedMesh = model.sharedMesh; instance.AddComponent<MeshRenderer>(); }
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) return;
        int right = m_nview.GetZDO().GetInt("RightItem"), left = m_nview.GetZDO().GetInt("LeftItem");
        if (right != m_rightItem) SetRightItem(Name(right));
        if (left != m_leftItem) SetLeftItem(Name(left));
    }
    private static string Name(int hash) { GameObject p = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null; return p ? p.name : ""; }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
    private void FixedUpdate() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime); }
    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>Different factions are enemies, except that tamed creatures side with players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction, fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public float m_viewRange = 20f, m_attackInterval = 2f;
    private float m_attackTimer;
    public bool IsSleeping() => m_sleeping;

    /// <summary>Awake monsters turn to the nearest enemy, walk into reach and attack it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (m_sleeping || m_character.IsDead()) return false;
        m_attackTimer -= dt;
        Character target = null; float best = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (!c.IsDead() && IsEnemy(m_character, c) && d < best) { best = d; target = c; }
        }
        if (target == null) { m_character.SetMoveDir(Vector3.zero); return true; }
        Vector3 to = target.transform.position - transform.position; to.y = 0f;
        m_character.SetLookDir(to);
        var h = m_character as Humanoid;
        float reach = h && h.GetCurrentWeapon() != null ? h.GetCurrentWeapon().m_shared.m_attack.m_attackRange : 1.5f;
        m_character.SetMoveDir(best > reach ? to.normalized : Vector3.zero);
        if (best <= reach + target.GetRadius() && m_attackTimer <= 0f && h && h.StartAttack(target, false)) m_attackTimer = m_attackInterval;
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    private Vector3 m_vel;
    public DamageTypes m_damage;
    public float m_ttl = 4f;
    private Character m_owner;

    public void Setup(Character owner, Vector3 velocity) { m_owner = owner; m_vel = velocity; }

    /// <summary>Flies straight and hits the first character or solid on its path.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Destroy(gameObject); return; }
        Vector3 step = m_vel * dt;
        RaycastHit best = default; bool found = false;
        foreach (RaycastHit hit in Physics.CapsuleCastAll(transform.position, transform.position, 0.05f, step, step.magnitude, LayerMask.GetMask("character", "character_net", "terrain", "Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
            if ((!m_owner || hit.collider.GetComponentInParent<Character>() != m_owner) && (!found || hit.distance < best.distance)) { best = hit; found = true; }
        if (found) { OnHit(best.collider, best.point, false, best.normal); return; }
        transform.position += step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        Character c = collider ? collider.GetComponentInParent<Character>() : null;
        // The push is fixed at 5 and only characters take damage; water and normal go unused. In
        // the game a projectile can also damage buildings and other destructible objects.
        if (c) c.Damage(new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None, m_pushForce = 5f });
        Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    /// <summary>
    /// m_useTriggers and m_hitInterval are never read in this stub; the game's Aoe can hit the same
    /// targets again at that interval.
    /// </summary>
    public bool m_useTriggers;
    public float m_hitInterval, m_radius = 3f;
    public DamageTypes m_damage;
    public Character m_owner;
    private bool done;

    /// <summary>On its first step, hits each character within the radius once.</summary>
    private void FixedUpdate()
    {
        if (done) return;
        done = true;
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (c != m_owner && Vector3.Distance(c.GetCenterPoint(), transform.position) <= m_radius + c.GetRadius()) OnHit(c.GetComponent<Collider>(), c.GetCenterPoint());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character c = collider ? collider.GetComponentInParent<Character>() : null;
        if (!c) return false;
        c.Damage(new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None });
        return true;
    }
}

public class Localization
{
    public static Localization instance { get; private set; } = new Localization();
    private string language = "English";
    public string GetSelectedLanguage() => language;
    public void SetLanguage(string name) => language = name;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    private static MessageHud hud;
    public static MessageHud instance => hud ? hud : hud = new GameObject("_Hud").AddComponent<MessageHud>();
    public readonly List<string> Shown = new List<string>();
    public void ShowMessage(MessageType type, string text) { Shown.Add(text); System.Console.WriteLine("  [hud] " + text); }
}

/// <summary>The view camera; with no screen here, a shake has nothing to move.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}
