/*
 * Describes shield cover and routes attacks into it. Prism profiles and measured boxes give a
 * shield's volume, CoverRules turns armor, durability and a stored wear record into stability,
 * falling and recovery, and HitReplayWindow remembers recent strike tokens. Harmony prefixes on
 * melee, projectile and area hits open a thread-static CoverStrikeScope that holds a strike
 * origin, a token and the set of cover standing at that moment, and their finalizers close it even
 * when the hit throws. While a scope is open, the Character.Damage prefix hands the hit to the
 * nearest cover crossing the line from origin to hit point instead of to the character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
namespace ShieldTactics.MobileCover
{
    /// <summary>
    /// Extrudes a flat outline along its normal into a closed solid, centered on the outline so
    /// half the depth lies on each side.
    /// </summary>
    internal sealed class CoverPrism
    {
        /// <summary>
        /// Outline points are in winding order; the finished thickness is Depth times the length of
        /// Normal.
        /// </summary>
        internal readonly Vector3[] Outline; internal readonly Vector3 Normal; internal readonly float Depth;
        internal CoverPrism(Vector3[] outline, Vector3 normal, float depth) { Outline=outline; Normal=normal; Depth=depth; }
        internal void Build(out Vector3[] vertices, out int[] triangles)
        {
            // Vertices 0..n-1 form the back cap and n..2n-1 the front cap, so vertex i+n sits
            // opposite vertex i.
            int n=Outline.Length; vertices=new Vector3[n*2];
            for(int i=0;i<n;i++){vertices[i]=Outline[i]-Normal*(Depth*.5f);vertices[i+n]=Outline[i]+Normal*(Depth*.5f);}
            // Each cap is a fan of n-2 triangles and each of the n sides is two triangles, three
            // indices apiece; a 7-point outline needs 2*5*3+7*6=72 indices. At
            // least three outline points are needed for a solid.
            var indices=new int[(n-2)*6+n*6]; int at=0;
            void Face(int a,int b,int c){indices[at++]=a;indices[at++]=b;indices[at++]=c;}
            // Both caps fan out from their first vertex with opposite winding, so they face
            // opposite ways; the fan covers a cap correctly when every outline point is reachable
            // in a straight line from the first one inside the outline.
            for(int i=1;i<n-1;i++){Face(0,i+1,i);Face(n,n+i,n+i+1);}
            // j wraps to 0 after the last point, which closes the wall between the final and the
            // first outline point.
            for(int i=0;i<n;i++){int j=(i+1)%n;Face(i,j,j+n);Face(i,j+n,i+n);}
            triangles=indices;
        }
    }

    internal static class CoverProfiles
    {
        /// <summary>
        /// Builds a new prism on every call; any other prefab name, including null, falls to
        /// default and gets null.
        /// </summary>
        internal static CoverPrism Get(string prefab)
        {
            switch(prefab)
            {
            case "ShieldWoodTower": return new CoverPrism(new[]{new Vector3(.193913f,.073646f,.689726f),new Vector3(.07832f,.022935f,.683511f),new Vector3(-.193523f,-.096389f,.667043f),new Vector3(-.479999f,-.222748f,.632174f),new Vector3(-.394941f,-.236857f,-.834745f),new Vector3(-.254962f,-.17568f,-.833898f),new Vector3(.280589f,.059269f,-.805105f)},new Vector3(.400096f,-.915914f,.032008f),.122142f);
            case "ShieldBoneTower": return new CoverPrism(new[]{new Vector3(-.462112f,-.30637f,.217076f),new Vector3(-.410615f,-.303437f,-.143085f),new Vector3(-.407986f,-.302981f,-.153748f),new Vector3(-.328248f,-.286365f,-.406506f),new Vector3(-.129497f,-.23799f,-.8608f),new Vector3(-.125396f,-.236852f,-.86665f),new Vector3(.03218f,-.190429f,-1.023034f),new Vector3(.050505f,-.184264f,-1.021867f),new Vector3(.181825f,-.133495f,-.8471f),new Vector3(.185093f,-.132153f,-.84078f),new Vector3(.317919f,-.068157f,-.344696f),new Vector3(.346084f,-.048663f,-.089931f),new Vector3(.346809f,-.047988f,-.078985f),new Vector3(.366285f,-.027673f,.269794f),new Vector3(.350695f,-.031358f,.308195f),new Vector3(.07975f,-.117108f,.427428f),new Vector3(-.235961f,-.223581f,.400805f),new Vector3(-.45194f,-.301388f,.257117f)},new Vector3(.316496f,-.947851f,.037534f),.313211f);
            case "ShieldIronTower": return new CoverPrism(new[]{new Vector3(-.30176f,-.070491f,-.810251f),new Vector3(-.283663f,-.06545f,-.823365f),new Vector3(.365275f,.076912f,-.706446f),new Vector3(.378347f,.078709f,-.687716f),new Vector3(.171082f,-.055087f,.625584f),new Vector3(.158058f,-.058715f,.635013f),new Vector3(-.500568f,-.203202f,.516348f),new Vector3(-.509177f,-.204386f,.504012f)},new Vector3(.224765f,-.972336f,-.063587f),.184844f);
            case "ShieldSerpentscale": return new CoverPrism(new[]{new Vector3(-.301803f,-.191511f,.03574f),new Vector3(-.29778f,-.189908f,-.05755f),new Vector3(-.292616f,-.187849f,-.14409f),new Vector3(-.289021f,-.186417f,-.19655f),new Vector3(-.257f,-.173655f,-.41403f),new Vector3(-.230971f,-.163281f,-.52811f),new Vector3(-.090116f,-.107142f,-.91807f),new Vector3(-.038959f,-.086753f,-1.05256f),new Vector3(.012197f,-.066365f,-.91807f),new Vector3(.082174f,-.038475f,-.72487f),new Vector3(.147618f,-.012392f,-.53255f),new Vector3(.179081f,.000148f,-.41403f),new Vector3(.211102f,.01291f,-.19655f),new Vector3(.214697f,.014342f,-.14409f),new Vector3(.219852f,.016397f,-.05755f),new Vector3(.223874f,.018f,.03574f),new Vector3(.200428f,.008656f,.11175f),new Vector3(.177418f,-.000515f,.18523f),new Vector3(.144404f,-.013673f,.25472f),new Vector3(.105258f,-.029275f,.30941f),new Vector3(.060613f,-.047068f,.35002f),new Vector3(.011881f,-.066491f,.37509f),new Vector3(-.038959f,-.086753f,.38348f),new Vector3(-.0898f,-.107016f,.37509f),new Vector3(-.138532f,-.126439f,.35002f),new Vector3(-.183177f,-.144232f,.30941f),new Vector3(-.222323f,-.159834f,.25472f),new Vector3(-.255337f,-.172992f,.18523f),new Vector3(-.278347f,-.182163f,.11175f)},new Vector3(.370233f,-.928939f,0f),.272083f);
            case "ShieldBlackmetalTower": return new CoverPrism(new[]{new Vector3(-.481496f,-.317767f,.247875f),new Vector3(-.346684f,-.257589f,-.475532f),new Vector3(-.329141f,-.24945f,-.541824f),new Vector3(-.260076f,-.217005f,-.766532f),new Vector3(.03984f,-.065391f,-.774472f),new Vector3(.062825f,-.05372f,-.770355f),new Vector3(.381962f,.108907f,-.661694f),new Vector3(.279315f,.06447f,.013958f),new Vector3(.153215f,.007776f,.654079f),new Vector3(-.168481f,-.154848f,.662528f),new Vector3(-.191467f,-.16652f,.65842f),new Vector3(-.479871f,-.313904f,.522452f),new Vector3(-.483802f,-.318646f,.27384f)},new Vector3(.451336f,-.892299f,.009882f),.205498f);
            case "ShieldFlametalTower": return new CoverPrism(new[]{new Vector3(-.530802f,-.366732f,.381501f),new Vector3(-.474196f,-.327394f,.586939f),new Vector3(-.359326f,-.262861f,.74074f),new Vector3(-.203685f,-.18296f,.819478f),new Vector3(-.030957f,-.099849f,.811175f),new Vector3(.132545f,-.02619f,.717085f),new Vector3(.261943f,.02681f,.551545f),new Vector3(.451512f,.062393f,-.41458f),new Vector3(.394907f,.023056f,-.620018f),new Vector3(.280045f,-.041473f,-.773817f),new Vector3(.124398f,-.121378f,-.852566f),new Vector3(-.048324f,-.204485f,-.844252f),new Vector3(-.211834f,-.278148f,-.750164f),new Vector3(-.341232f,-.331149f,-.584624f)},new Vector3(-.435031f,.898898f,-.052253f),.189683f);
            case "ShieldGoldTower": return new CoverPrism(new[]{new Vector3(-.720354f,-.485383f,-.269639f),new Vector3(-.73348f,-.48254f,-.111461f),new Vector3(-.72931f,-.471072f,.051112f),new Vector3(-.682617f,-.439934f,.198034f),new Vector3(-.620685f,-.401848f,.337598f),new Vector3(-.528919f,-.35067f,.454006f),new Vector3(-.433834f,-.298717f,.556115f),new Vector3(-.280548f,-.216249f,.698616f),new Vector3(-.250833f,-.201371f,.707177f),new Vector3(-.126447f,-.139622f,.733858f),new Vector3(-.095908f,-.124588f,.738222f),new Vector3(.098659f,-.034372f,.670335f),new Vector3(.224515f,.023357f,.615618f),new Vector3(.352706f,.081372f,.54639f),new Vector3(.462184f,.128379f,.443595f),new Vector3(.560443f,.1692f,.327764f),new Vector3(.625499f,.192097f,.18004f),new Vector3(.673f,.206319f,.029236f),new Vector3(.688622f,.204431f,-.133302f),new Vector3(.681956f,.192008f,-.291515f),new Vector3(.635254f,.160865f,-.438439f),new Vector3(.573331f,.122784f,-.578001f),new Vector3(.481565f,.071606f,-.69441f),new Vector3(.38648f,.019653f,-.796518f),new Vector3(.233194f,-.062815f,-.93902f),new Vector3(.203479f,-.077693f,-.94758f),new Vector3(.079093f,-.139442f,-.974261f),new Vector3(.048554f,-.154475f,-.978625f),new Vector3(-.146013f,-.244692f,-.910738f),new Vector3(-.271869f,-.302421f,-.856022f),new Vector3(-.40006f,-.360436f,-.786794f),new Vector3(-.509547f,-.407448f,-.684f),new Vector3(-.607797f,-.448263f,-.568168f),new Vector3(-.673479f,-.471756f,-.425473f)},new Vector3(-.435031f,.898898f,-.052253f),.170337f);
            default: return null;
            }
        }
    }

    internal static class CoverRules
    {
        /// <summary>
        /// Recovery starts RecoveryDelay seconds after the last recorded hit and then restores
        /// RecoveryPerSecond of full capacity per second, so fully drained cover is full again 5
        /// seconds after the delay, 12 seconds after the hit.
        /// </summary>
        internal const int Standing=1, Fallen=2; const double RecoveryDelay=7, RecoveryPerSecond=.2;
        /// <summary>
        /// True when state is Standing, and also for any state when the flag is set, so Fallen
        /// cover with the flag still blocks.
        /// </summary>
        internal static bool Occludes(int state,bool stoodAtStrikeStart)=>state==Standing||stoodAtStrikeStart;
        /// <summary>
        /// True only when the item is in neither the inventory nor the world.
        /// </summary>
        internal static bool RestoreInventoryAfterFailure(bool inInventory,bool worldDropExists)=>!inInventory&&!worldDropExists;
        internal static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
        /// <summary>
        /// Any non-finite or non-positive input gives 0; otherwise durability scales the result
        /// between half and full armor. Example: armor 40, multiplier 1, durability 50 of 200 gives
        /// health .25, factor .625 and capacity 25.
        /// </summary>
        internal static float Capacity(float blockArmor,float durability,float maxDurability,float multiplier)
        { if(!Finite(blockArmor)||!Finite(durability)||!Finite(maxDurability)||!Finite(multiplier)||blockArmor<=0||durability<=0||maxDurability<=0||multiplier<=0) return 0;
          // The clamp stops durability above its maximum from raising the result past full armor;
          // the last check turns an overflowing product into 0.
          float health=Math.Max(0,Math.Min(1,durability/maxDurability));float value=blockArmor*multiplier*(.5f+.5f*health); return Finite(value)?value:0; }
        /// <summary>
        /// Round-trip formatting in the invariant culture lets ReadWear parse the exact stability
        /// back on any locale.
        /// </summary>
        internal static string RecordWear(float stability,long hitAt)=>stability.ToString("R",CultureInfo.InvariantCulture)+":"+hitAt.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns false on null, a missing or leading colon, a non-finite or negative stability,
        /// or a tick part that is not plain digits, is 0 or exceeds the largest DateTime; a second
        /// colon also fails the tick parse.
        /// </summary>
        internal static bool ReadWear(string value,out float stability,out long hitAt)
        { stability=0;hitAt=0;int index=value?.IndexOf(':')??-1;
          if(index<=0||!float.TryParse(value.Substring(0,index),NumberStyles.Float,CultureInfo.InvariantCulture,out stability)||!Finite(stability)||stability<0)return false;
          return long.TryParse(value.Substring(index+1),NumberStyles.None,CultureInfo.InvariantCulture,out hitAt)&&hitAt>0&&hitAt<=DateTime.MaxValue.Ticks; }
        /// <summary>
        /// Unreadable wear gives the fallback clamped to 0..capacity. Example: capacity 20, stored
        /// 4, hit 9 seconds ago gives 2 recovering seconds at .2, so 4+20*.4=12; at 12 seconds it
        /// would reach 24 and is capped at 20. A hit time after now gives no recovery.
        /// </summary>
        internal static float CurrentStability(float capacity,string wear,long now,float fallback)
        { if(!ReadWear(wear,out float stability,out long hitAt))return Math.Min(capacity,Math.Max(0,fallback));
          double elapsed=(now-hitAt)/(double)TimeSpan.TicksPerSecond, recovering=Math.Max(0,elapsed-RecoveryDelay)*RecoveryPerSecond;
          return (float)Math.Min(capacity,stability+capacity*recovering); }
        /// <summary>
        /// Needs at least 1 stability, or full stability when capacity is below 1; capacity .6
        /// requires .6.
        /// </summary>
        internal static bool CanPlant(float stability,float capacity)=>capacity>0&&stability>=Math.Min(1,capacity);
        internal readonly struct HitResult { internal readonly float Stability,Durability;internal readonly bool Falls;internal HitResult(float stability,float durability,bool falls){Stability=stability;Durability=durability;Falls=falls;} }
        /// <summary>
        /// Invalid inputs or non-positive damage return both values unchanged with no fall.
        /// Example: stability 10, durability 100, damage 8, rates 1 and .5 give 2 and 96, still
        /// standing; damage 12 clamps stability to 0 and falls.
        /// </summary>
        internal static HitResult Hit(float stability,float durability,float damage,float stabilityRate,float durabilityRate)
        { if(!Finite(damage)||damage<=0||!Finite(stability)||!Finite(durability)||!Finite(stabilityRate)||!Finite(durabilityRate)||stabilityRate<0||durabilityRate<0) return new HitResult(stability,durability,false);
          float nextStability=Math.Max(0,stability-damage*stabilityRate),nextDurability=Math.Max(0,durability-damage*durabilityRate);
          return new HitResult(nextStability,nextDurability,nextStability<=0||nextDurability<=0); }
    }

    /// <summary>
    /// Keeps up to Limit recent strike tokens to reject repeats; once full, the oldest is forgotten
    /// and could be accepted again.
    /// </summary>
    internal sealed class HitReplayWindow
    {
        /// <summary>
        /// The queue keeps insertion order for eviction and saving, and the set gives ordinal
        /// lookup.
        /// </summary>
        internal const int Limit=32; readonly Queue<string> order=new Queue<string>();readonly HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Null or empty input gives an empty window; if the saved string holds more than Limit
        /// tokens, only the last Limit stay.
        /// </summary>
        internal HitReplayWindow(string saved="") { foreach(string token in (saved??"").Split('|')) if(token.Length>0&&token.Length<=96)Remember(token); }
        internal bool Remember(string token)
        { if(string.IsNullOrEmpty(token)||token.Length>96||token.Contains("|")||!seen.Add(token))return false;order.Enqueue(token);while(order.Count>Limit)seen.Remove(order.Dequeue());return true; }
        /// <summary>
        /// Oldest first, so reloading restores the same eviction order.
        /// </summary>
        internal string Save()=>string.Join("|",order.ToArray());
    }

    /// <summary>
    /// Box around a shield's visible meshes, with Center in the source's local space and Alignment
    /// turning source-local vectors into the box frame, where y runs along the largest mesh's
    /// longest axis and z is thickness.
    /// </summary>
    internal readonly struct CoverShape
    {
        internal readonly Vector3 Center,Size;internal readonly Quaternion Alignment;internal CoverShape(Vector3 center,Vector3 size,Quaternion alignment){Center=center;Size=size;Alignment=alignment;}
        internal static bool TryMeasure(GameObject source,Vector3 facing,out CoverShape shape)
        {
            shape=default;if(!source)return false;var points=new List<Vector3>();MeshFilter largestMesh=null;float largest=0;
            // Hidden, inactive or renderless meshes are skipped; each kept mesh adds its eight
            // local bound corners, converted into the source's local space.
            foreach(var filter in source.GetComponentsInChildren<MeshFilter>(true))
            { var renderer=filter.GetComponent<MeshRenderer>();if(!filter.sharedMesh||!renderer||!renderer.enabled||!renderer.gameObject.activeInHierarchy)continue;
              // The mesh with the longest bounds diagonal decides the box axes.
              var b=filter.sharedMesh.bounds;if(b.size.sqrMagnitude>largest){largest=b.size.sqrMagnitude;largestMesh=filter;}
              for(int i=0;i<8;i++)points.Add(source.transform.InverseTransformPoint(filter.transform.TransformPoint(Corner(b,i)))); }
            if(!largestMesh||points.Count==0)return false;
            // Ties pick the later axis, so a cube yields the same axis for both and is rejected;
            // for size (1,1,.1) the up axis is y and the thickness axis is z.
            var size=largestMesh.sharedMesh.bounds.size;int width=size.x>size.y&&size.x>size.z?0:size.y>size.z?1:2;
            int thick=size.x<size.y&&size.x<size.z?0:size.y<size.z?1:2;if(width==thick)return false;
            var across=Vector3.zero;var depth=Vector3.zero;across[width]=1;depth[thick]=1;
            across=source.transform.InverseTransformDirection(largestMesh.transform.TransformDirection(across)).normalized;
            depth=source.transform.InverseTransformDirection(largestMesh.transform.TransformDirection(depth)).normalized;
            // Up is flipped to point upward in the world and depth to point along facing, so the
            // box frame does not depend on the mesh's own axis signs.
            if(Vector3.Dot(source.transform.TransformDirection(across),Vector3.up)<0)across=-across;
            if(Vector3.Dot(source.transform.TransformDirection(depth),facing)<0)depth=-depth;
            // LookRotation maps z to depth and y to across; its inverse takes source-local points
            // into that frame.
            var alignment=Quaternion.Inverse(Quaternion.LookRotation(depth,across));
            var bounds=new Bounds(alignment*points[0],Vector3.zero);foreach(Vector3 p in points)bounds.Encapsulate(alignment*p);
            // Rejects boxes with width outside .25 to 2.5, height outside .5 to 3 or thickness
            // above .65.
            var dimensions=bounds.size;if(dimensions.x<.25f||dimensions.x>2.5f||dimensions.y<.5f||dimensions.y>3f||dimensions.z>.65f)return false;
            // The center goes back into source-local space, and thickness is raised to at least
            // .06 so a flat shield still has volume.
            shape=new CoverShape(Quaternion.Inverse(alignment)*bounds.center,new Vector3(dimensions.x,dimensions.y,Mathf.Max(.06f,dimensions.z)),alignment);return true;
        }
        /// <summary>
        /// Bits 0, 1 and 2 of index pick the minus or plus side on x, y and z; index 5 gives
        /// (+x,-y,+z).
        /// </summary>
        static Vector3 Corner(Bounds bounds,int index){return bounds.center+Vector3.Scale(bounds.extents,new Vector3((index&1)==0?-1:1,(index&2)==0?-1:1,(index&4)==0?-1:1));}
    }

    /// <summary>
    /// Marks the strike being resolved on this thread with its origin, a token and the cover that
    /// was standing when it began.
    /// </summary>
    internal sealed class CoverStrikeScope : IDisposable
    {
        /// <summary>
        /// Thread-static, so each thread sees only its own scope; previous links back to the outer
        /// scope.
        /// </summary>
        [ThreadStatic] static CoverStrikeScope current;
        sealed class Pulse { internal float Time;internal string Token;internal HashSet<CoverWorld> Standing; }readonly CoverStrikeScope previous;
        /// <summary>
        /// Area pulses keyed by Aoe instance id.
        /// </summary>
        static readonly Dictionary<int,Pulse> Pulses=new Dictionary<int,Pulse>();
        internal static CoverStrikeScope Current=>current;internal static string Token=>current?.Id;internal readonly Vector3 Origin;internal readonly string Id;
        readonly HashSet<CoverWorld> standing;
        /// <summary>
        /// Opening a scope makes it current until disposed; without a token a new 32-character hex
        /// GUID is used, and without a snapshot the standing cover is captured now.
        /// </summary>
        internal CoverStrikeScope(Vector3 origin,string token=null,HashSet<CoverWorld> snapshot=null)
        { Origin=origin;Id=token??Guid.NewGuid().ToString("N");standing=snapshot??Snapshot();previous=current;current=this; }
        static HashSet<CoverWorld> Snapshot(){var result=new HashSet<CoverWorld>();foreach(CoverWorld cover in CoverWorld.Instances)if(cover&&cover.Standing)result.Add(cover);return result;}
        /// <summary>
        /// Every hit of one Aoe within the same fixed step reuses one token and one snapshot, so
        /// the whole pulse counts as one strike. Once more than 128 ids are cached all entries are
        /// dropped, and an Aoe hit again in that step then gets a new token.
        /// </summary>
        internal static CoverStrikeScope Area(Aoe aoe)
        { int id=aoe.GetInstanceID();if(!Pulses.TryGetValue(id,out Pulse pulse)||pulse.Time!=Time.fixedTime){if(Pulses.Count>128)Pulses.Clear();pulse=new Pulse{Time=Time.fixedTime,Token=Guid.NewGuid().ToString("N"),Standing=Snapshot()};Pulses[id]=pulse;}return new CoverStrikeScope(aoe.transform.position,pulse.Token,pulse.Standing); }
        internal bool HadStanding(CoverWorld cover)=>standing.Contains(cover);
        /// <summary>
        /// Only the current scope restores the previous one; disposing a scope that is not current
        /// does nothing.
        /// </summary>
        public void Dispose(){if(ReferenceEquals(current,this))current=previous;}
    }

    [HarmonyPatch(typeof(Attack),"DoMeleeAttack")]
    internal static class CoverMeleeScopePatch
    {
        /// <summary>
        /// Reflection accessors for private members, resolved once.
        /// </summary>
        static readonly AccessTools.FieldRef<Attack,Humanoid> Character=AccessTools.FieldRefAccess<Attack,Humanoid>("m_character");
        static readonly Func<Attack,Transform> Origin=AccessTools.MethodDelegate<Func<Attack,Transform>>(AccessTools.Method(typeof(Attack),"GetAttackOrigin"));
        /// <summary>
        /// Does nothing when no cover exists or the attacker or origin is missing; otherwise the
        /// strike starts at the attack origin raised by the attack height and shifted along the
        /// character's right by the attack offset.
        /// </summary>
        static void Prefix(Attack __instance,out CoverStrikeScope __state){__state=null;if(CoverWorld.Instances.Count==0)return;Humanoid character=Character(__instance);Transform origin=Origin(__instance);if(!character||!origin)return;__state=new CoverStrikeScope(origin.position+Vector3.up*__instance.m_attackHeight+character.transform.right*__instance.m_attackOffset);}
        /// <summary>
        /// Runs whether or not the attack throws, closes the scope and returns the exception
        /// unchanged so Harmony rethrows it.
        /// </summary>
        static Exception Finalizer(Exception __exception,CoverStrikeScope __state){__state?.Dispose();return __exception;}
    }

    [HarmonyPatch(typeof(Projectile),"OnHit")]
    internal static class CoverProjectileScopePatch
    {
        static readonly AccessTools.FieldRef<Projectile,Vector3> Velocity=AccessTools.FieldRefAccess<Projectile,Vector3>("m_vel");
        /// <summary>
        /// The origin sits .06 off the hit point along the surface normal, or back along the flight
        /// direction when the normal is shorter than .1, so the segment checked is the short
        /// stretch just before impact.
        /// </summary>
        static void Prefix(Projectile __instance,Vector3 hitPoint,Vector3 normal,out CoverStrikeScope __state){__state=null;if(CoverWorld.Instances.Count==0)return;Vector3 direction=normal.sqrMagnitude>.01f?normal.normalized:-Velocity(__instance).normalized;__state=new CoverStrikeScope(hitPoint+direction*.06f);}
        static Exception Finalizer(Exception __exception,CoverStrikeScope __state){__state?.Dispose();return __exception;}
    }

    [HarmonyPatch(typeof(Aoe),"OnHit")]
    internal static class CoverAreaScopePatch
    {
        /// <summary>
        /// Only one-shot area effects are scoped; trigger-based ones and those with a positive hit
        /// interval pass through untouched.
        /// </summary>
        static void Prefix(Aoe __instance,out CoverStrikeScope __state){__state=null;if(CoverWorld.Instances.Count==0||__instance.m_useTriggers||__instance.m_hitInterval>0)return;__state=CoverStrikeScope.Area(__instance);}
        static Exception Finalizer(Exception __exception,CoverStrikeScope __state){__state?.Dispose();return __exception;}
    }

    [HarmonyPatch(typeof(Character),"Damage")]
    internal static class CoverCharacterDamagePatch
    {
        /// <summary>
        /// With no open scope, no hit or no crossing cover the original runs; otherwise the nearest
        /// cover absorbs the hit under the strike token, and returning false skips the character's
        /// own damage.
        /// </summary>
        static bool Prefix(HitData hit)
        {
            CoverStrikeScope scope=CoverStrikeScope.Current;if(scope==null||hit==null)return true;
            CoverWorld cover=null;Vector3 point=default;float distance=float.PositiveInfinity;
            foreach(CoverWorld candidate in CoverWorld.Instances)
            {
                // Equal lengths keep the candidate found first.
                if(!candidate||!candidate.Intersects(scope.Origin,hit.m_point,out Vector3 found,out float length)||length>=distance)continue;
                cover=candidate;point=found;distance=length;
            }
            if(!cover)return true;cover.Absorb(hit,scope.Id,point);return false;
        }
    }
}
