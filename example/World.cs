// The host's part: builds a small scene in the stand-ins (ground, item prefabs, characters with a
// humanoid skeleton), loads plug-ins as the BepInEx chainloader does, and steps frames.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ShieldTactics.Example
{
    public static class World
    {
        /// <summary>
        /// Fixed frame time: Step advances by 0.02 s per frame, about 50 frames per simulated
        /// second.
        /// </summary>
        public const float Dt = 0.02f;

        public static void Build()
        {
            // The 200 m square box is centred half a metre down, so its top face sits at y = 0 and
            // it spans -100 to 100 along x and z.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(200f, 1f, 200f); box.center = new Vector3(0f, -0.5f, 0f);
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            // The tower shield's model spans the outline that its cover profile describes.
            MobileCover.CoverProfiles.Get("ShieldWoodTower").Build(out Vector3[] outline, out _);
            // The bounds start at the first outline point with zero size, so the origin is not
            // included unless the outline reaches it; the profile must give at least one point.
            var model = new Bounds(outline[0], Vector3.zero);
            foreach (Vector3 point in outline) model.Encapsulate(point);
            db.m_items.Add(Item("ShieldWoodTower", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 30f, model.size, center: model.center));
            // Block power goes from 30 for the tower shield to 15 for the round shield and 10 for
            // the buckler.
            db.m_items.Add(Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 15f, new Vector3(0.8f, 0.8f, 0.1f)));
            db.m_items.Add(Item("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 10f, new Vector3(0.5f, 0.5f, 0.1f)));
            // Only the two weapons get an attack animation and damage; their animation names match
            // the controller states that Skeleton registers.
            db.m_items.Add(Item("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, 0f, new Vector3(0.05f, 0.05f, 1.8f), "spear_poke", pierce: 20f));
            db.m_items.Add(Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 0f, new Vector3(0.05f, 0.05f, 1f), "swing_longsword", slash: 20f));
            // A GameCamera object is created with the scene.
            new GameObject("Camera").AddComponent<GameCamera>();
        }

        /// <summary>
        /// Each call makes a new manager object, so loading again after destroying an earlier one
        /// creates a fresh Plugin.
        /// </summary>
        public static Plugin LoadPlugin() => Chainloader.Load<Plugin>(new GameObject("BepInEx_Manager"));

        /// <summary>
        /// Builds an inactive prefab on the item layer whose collider and mesh bounds share the
        /// same size and centre. It sets the shared data, full durability of 200, and a drop prefab
        /// that points back to itself. Spears get an attack range of 2.2 m, everything else 1.8 m.
        /// </summary>
        static GameObject Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float block, Vector3 size, string animation = "", float pierce = 0f, float slash = 0f, Vector3 center = default)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var collider = go.AddComponent<BoxCollider>(); collider.size = size; collider.center = center;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
            go.AddComponent<MeshRenderer>();
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = name; shared.m_itemType = type; shared.m_skillType = skill; shared.m_blockPower = block;
            shared.m_maxDurability = 200f; shared.m_damages = new DamageTypes { m_pierce = pierce, m_slash = slash };
            shared.m_attack = new Attack { m_attackAnimation = animation, m_attackType = Attack.AttackType.Horizontal, m_attackRange = skill == Skills.SkillType.Spears ? 2.2f : 1.8f };
            drop.m_itemData.m_durability = 200f;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>A new copy of an item, as the game makes one from its prefab.</summary>
        public static ItemDrop.ItemData NewItem(string prefab)
        {
            // The copy's attack object is cloned as a separate step after the item itself is
            // cloned.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_shared.m_attack = item.m_shared.m_attack.Clone();
            return item;
        }

        /// <summary>A character with a rigidbody, capsule, network view and humanoid skeleton; T is added last so its Awake finds them.</summary>
        public static T Spawn<T>(string name, Vector3 position, Vector3 facing, long owner = 0, params string[] items) where T : Humanoid
        {
            long session = ZDOMan.SessionID;
            if (owner != 0) ZDOMan.SessionID = owner;
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.transform.position = position;
            go.transform.rotation = Quaternion.LookRotation(facing);
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Rigidbody>(); body.mass = 50f;
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.4f;
            var vis = go.AddComponent<VisEquipment>();
            Animator animator = Skeleton(go.transform, vis);
            T character = go.AddComponent<T>();
            character.m_name = name;
            if (typeof(T) != typeof(Player)) go.AddComponent<MonsterAI>();
            foreach (string prefab in items) { var item = NewItem(prefab); character.GetInventory().AddItem(item); character.EquipItem(item); }
            ZDOMan.SessionID = session;
            return character;
        }

        /// <summary>
        /// Builds a Visual child with an Animator and a bone tree. Bones in the rest pose sit about
        /// 1 m (hips) to 1.45 m (shoulders) high, and each hand is 0.73 m out from the centre (0.08
        /// + 0.12 + 0.28 + 0.25), with x mirrored for the left side. The feet end 0.05 m above the
        /// root.
        /// </summary>
        static Animator Skeleton(Transform root, VisEquipment vis)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(root, false);
            var animator = visual.AddComponent<Animator>();
            animator.avatar = new Avatar();
            var controller = new RuntimeAnimatorController();
            // Each state maps an attack animation name to a one-second clip; the sword clip's hit
            // event falls later than the spear's.
            controller.States.Add(("spear_poke", "attack", Clip("Javelin Stab", 1f, 0.4f)));
            controller.States.Add(("swing_longsword", "attack", Clip("Sword Swing", 1f, 0.45f)));
            animator.runtimeAnimatorController = controller;
            Transform Bone(HumanBodyBones id, string name, Transform parent, Vector3 offset)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false); t.localPosition = offset;
                // HumanBodyBones.LastBone marks a bone, here the Armature root, that is created
                // but not registered in the animator's bone table.
                if (id != HumanBodyBones.LastBone) animator.Bones[id] = t;
                return t;
            }
            Transform hips = Bone(HumanBodyBones.Hips, "Hips", Bone(HumanBodyBones.LastBone, "Armature", visual.transform, Vector3.zero), new Vector3(0f, 1f, 0f));
            Transform spine = Bone(HumanBodyBones.Spine, "Spine", hips, new Vector3(0f, 0.1f, 0f));
            Transform chest = Bone(HumanBodyBones.Chest, "Spine1", spine, new Vector3(0f, 0.15f, 0f));
            Transform upper = Bone(HumanBodyBones.UpperChest, "Spine2", chest, new Vector3(0f, 0.15f, 0f));
            Bone(HumanBodyBones.Head, "Head", Bone(HumanBodyBones.Neck, "Neck", upper, new Vector3(0f, 0.1f, 0f)), new Vector3(0f, 0.1f, 0f));
            foreach (string side in new[] { "Left", "Right" })
            {
                bool left = side == "Left"; float s = left ? -1f : 1f;
                Transform shoulder = Bone(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, side + "Shoulder", upper, new Vector3(0.08f * s, 0.05f, 0f));
                Transform arm = Bone(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, side + "Arm", shoulder, new Vector3(0.12f * s, 0f, 0f));
                Transform fore = Bone(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, side + "ForeArm", arm, new Vector3(0.28f * s, 0f, 0f));
                Transform hand = Bone(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, side + "Hand", fore, new Vector3(0.25f * s, 0f, 0f));
                string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
                for (int f = 0; f < fingers.Length; f++)
                {
                    Transform parent = hand;
                    // Unity's finger bones follow in order from thumb to little finger, three
                    // joints each, so ThumbProximal + f*3 + j-1 runs from 0 to 14. Only the first
                    // joint is spread along z, from -0.04 m for the thumb to +0.04 m for the
                    // little finger.
                    for (int j = 1; j <= 3; j++)
                        parent = Bone((left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal) + f * 3 + j - 1,
                            side + "Hand" + fingers[f] + j, parent, new Vector3(0.03f * s, 0f, 0.02f * (f - 2) * (j == 1 ? 1f : 0f)));
                }
                // The two hand bones become VisEquipment's hands, and they are what Hand and
                // LeftHand read in the jobs.
                if (left) vis.m_leftHand = hand; else vis.m_rightHand = hand;
                Transform up = Bone(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, side + "UpLeg", hips, new Vector3(0.1f * s, -0.05f, 0f));
                Transform leg = Bone(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, side + "Leg", up, new Vector3(0f, -0.45f, 0f));
                Bone(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, side + "Foot", leg, new Vector3(0f, -0.45f, 0.05f));
            }
            return animator;
        }

        /// <summary>
        /// The attack event fires at hit * length seconds into the clip: 0.4 s for the spear stab
        /// and 0.45 s for the sword swing.
        /// </summary>
        static AnimationClip Clip(string name, float length, float hit) =>
            new AnimationClip { name = name, length = length, events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = hit * length } } };

        public static void Step(int frames = 1) { for (int i = 0; i < frames; i++) Frames.Step(Dt); }
        /// <summary>
        /// Seconds rounds the frame count up, so a wait never falls short of the time asked for.
        /// </summary>
        public static void Seconds(float s) => Step(Mathf.CeilToInt(s / Dt));
        /// <summary>
        /// A tap holds the key for exactly one frame and releases it afterwards.
        /// </summary>
        public static void Tap(KeyCode key) { Input.Press(key); Step(); Input.Release(key); }
    }
}
