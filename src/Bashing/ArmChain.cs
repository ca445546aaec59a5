/*
 * Builds three-bone limb chains (upper, lower, end) for arms and legs by looking bones up on a
 * character root, and poses them with two-bone IK plus a blended end rotation. The chains register
 * with a BoneLayer as held bones. The same file holds Safe, a reflection helper that finds game
 * methods by name and argument count, caches the lookup, fills in omitted parameters and returns a
 * caller-supplied fallback instead of throwing when a member is missing or fails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.Bashing
{
    /// <summary>
    /// A limb as three transforms; leg chains store the foot in Hand and reuse the same fields.
    /// </summary>
    public class ArmChain
    {
        public Transform Upper;
        public Transform Lower;
        public Transform Hand;

        public bool Valid { get { return Upper != null && Lower != null && Hand != null; } }

        /// <summary>
        /// Each bone is requested by humanoid slot together with a name string passed to
        /// ProcAnim.FindBone; any bone can come back null, which Valid reports.
        /// </summary>
        public static ArmChain Left(GameObject root)
        {
            var chain = new ArmChain();
            chain.Upper = ProcAnim.FindBone(root, HumanBodyBones.LeftUpperArm, "LeftArm");
            chain.Lower = ProcAnim.FindBone(root, HumanBodyBones.LeftLowerArm, "LeftForeArm");
            chain.Hand = ProcAnim.FindBone(root, HumanBodyBones.LeftHand, "LeftHand");
            return chain;
        }

        public static ArmChain Right(GameObject root)
        {
            var chain = new ArmChain();
            chain.Upper = ProcAnim.FindBone(root, HumanBodyBones.RightUpperArm, "RightArm");
            chain.Lower = ProcAnim.FindBone(root, HumanBodyBones.RightLowerArm, "RightForeArm");
            chain.Hand = ProcAnim.FindBone(root, HumanBodyBones.RightHand, "RightHand");
            return chain;
        }

        /// <summary>
        /// Registers all three bones with holdLength true, so BoneLayer.Begin resets their local
        /// positions each frame and IK cannot drift limb lengths.
        /// </summary>
        public void AddTo(BoneLayer layer)
        {
            layer.Add(Upper, true);
            layer.Add(Lower, true);
            layer.Add(Hand, true);
        }

        public static ArmChain LeftLeg(GameObject root)
        {
            var chain = new ArmChain();
            chain.Upper = ProcAnim.FindBone(root, HumanBodyBones.LeftUpperLeg, "LeftUpLeg");
            chain.Lower = ProcAnim.FindBone(root, HumanBodyBones.LeftLowerLeg, "LeftLeg");
            chain.Hand = ProcAnim.FindBone(root, HumanBodyBones.LeftFoot, "LeftFoot");
            return chain;
        }

        public static ArmChain RightLeg(GameObject root)
        {
            var chain = new ArmChain();
            chain.Upper = ProcAnim.FindBone(root, HumanBodyBones.RightUpperLeg, "RightUpLeg");
            chain.Lower = ProcAnim.FindBone(root, HumanBodyBones.RightLowerLeg, "RightLeg");
            chain.Hand = ProcAnim.FindBone(root, HumanBodyBones.RightFoot, "RightFoot");
            return chain;
        }

        /// <summary>
        /// Does nothing unless all three bones exist. Weight drives both the IK solve and the Slerp
        /// of the end bone toward endRotation: at 0 the end bone keeps its rotation, at 0.5 it
        /// turns halfway and at 1 it takes endRotation exactly.
        /// </summary>
        public void Pin(Vector3 target, Quaternion endRotation, Vector3 hint, float weight)
        {
            if (!Valid) return;
            TwoBoneIK.Solve(Upper, Lower, Hand, target, hint, weight);
            Hand.rotation = Quaternion.Slerp(Hand.rotation, endRotation, weight);
        }
    }

    // Robust game member access. A renamed member falls back instead of throwing
    // out of a Harmony patch.
    internal static class Safe
    {
        // Searches the type and its inheritance chain so members not declared directly
        // on the class are still located, preferring the overload with the fewest parameters.
        private static System.Reflection.MethodInfo Find(Type t, string name, int argc, bool isStatic)
        {
            // The cache key encodes type, name, argument count and staticness; a static method Bar
            // on type Foo called with 2 arguments gives "Foo.Bar/2s", and the instance lookup
            // gives "Foo.Bar/2".
            var key = t.FullName + "." + name + "/" + argc + (isStatic ? "s" : "");
            System.Reflection.MethodInfo hit;
            if (_cache.TryGetValue(key, out hit)) return hit;

            // Walks from the type up its base classes and stops at the first level that has a
            // match, so a method declared on a derived class wins over a base-class one.
            for (var cur = t; cur != null && hit == null; cur = cur.BaseType)
            {
                System.Reflection.MethodInfo best = null;
                foreach (var m in cur.GetMethods(
                    System.Reflection.BindingFlags.DeclaredOnly |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != name || m.IsStatic != isStatic || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    // A candidate must accept at least argc parameters, and every parameter past
                    // argc must have a default. With argc 1, the overloads (a) and (a, b = 0) both
                    // qualify and (a) is chosen; on equal counts the first one enumerated is kept.
                    if (ps.Length < argc) continue;
                    var allOptional = true;
                    for (var i = argc; i < ps.Length; i++) if (!ps[i].HasDefaultValue) { allOptional = false; break; }
                    if (!allOptional) continue;
                    if (best == null || ps.Length < best.GetParameters().Length) best = m;
                }
                hit = best;
            }

            // Misses are cached as null too, so a missing member logs its warning once and later
            // lookups are dictionary hits.
            _cache[key] = hit;
            if (hit == null)
                Plugin.ModLog.LogWarning("Not found in game: " + key + " (using fallback value)");
            return hit;
        }

        /// <summary>
        /// Calls a zero-argument instance method. Any exception, a missing method or a non-bool
        /// result all yield the fallback.
        /// </summary>
        public static bool Bool(object target, string name, bool fallback = false)
        {
            if (target == null) return fallback;
            try
            {
                var m = Find(target.GetType(), name, 0, false);
                if (m == null) return fallback;
                var r = m.Invoke(target, Defaults(m, new object[0]));
                return r is bool ? (bool)r : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// The return value is discarded; lookup misses and exceptions are handled and logged
        /// inside Invoke.
        /// </summary>
        public static void Call(object target, string name, params object[] firstArgs)
        {
            if (target == null) return;
            object ignore;
            Invoke(target.GetType(), target, name, firstArgs, out ignore);
        }

        /// <summary>
        /// The result must pass "is T", so a null return or a boxed value of another type (an int
        /// where T is long) gives the fallback.
        /// </summary>
        public static T Get<T>(object target, string name, T fallback, params object[] firstArgs)
        {
            if (target == null) return fallback;
            object result;
            return Invoke(target.GetType(), target, name, firstArgs, out result) && result is T
                ? (T)result : fallback;
        }

        /// <summary>
        /// Passing a null target makes Invoke look for a static method.
        /// </summary>
        public static T Static<T>(Type type, string name, T fallback, params object[] firstArgs)
        {
            object result;
            return Invoke(type, null, name, firstArgs, out result) && result is T
                ? (T)result : fallback;
        }

        private static bool Invoke(Type type, object target, string name,
                                   object[] firstArgs, out object result)
        {
            result = null;
            try
            {
                // Staticness is inferred from the target: null means static, otherwise instance.
                var m = Find(type, name, firstArgs.Length, target == null);
                if (m == null) return false;
                result = m.Invoke(target, Defaults(m, firstArgs));
                return true;
            }
            catch (Exception e)
            {
                Plugin.ModLog.LogWarning(name + " call failed: " + e.Message);
                return false;
            }
        }

        // Missing arguments have to be passed explicitly, otherwise .NET rejects
        // the Invoke because C# default arguments are compile time only.
        private static object[] Defaults(System.Reflection.MethodInfo m, object[] firstArgs)
        {
            // Supplied arguments fill the leading positions; each remaining slot takes its
            // declared default, or else the type's zero value or null.
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            for (var i = 0; i < ps.Length; i++)
            {
                if (i < firstArgs.Length) args[i] = firstArgs[i];
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else args[i] = ps[i].ParameterType.IsValueType
                    ? Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            return args;
        }

        /// <summary>
        /// Goes through Harmony's Traverse by field name. A missing field, a null value, a value of
        /// another type or any exception all return the fallback.
        /// </summary>
        public static T Field<T>(object target, string name, T fallback) where T : class
        {
            if (target == null) return fallback;
            try
            {
                var f = Traverse.Create(target).Field(name);
                return f.FieldExists() ? (f.GetValue() as T) ?? fallback : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Shared by every lookup, keyed by the string built in Find.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.MethodInfo> _cache =
            new Dictionary<string, System.Reflection.MethodInfo>();
    }
}
