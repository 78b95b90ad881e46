/*
 * Watches grabbable loot and carts on the host or in single player, outside arena runs. When one
 * sits more than a unit below the nearest navmesh floor inside a death-pit hurt collider, and its
 * last recorded holder has died or is also below the floor, it teleports the object back to the
 * pit's edge or to the truck safety spawn point. Update polls about ten times a second, and
 * Harmony prefixes on the two destroy routes try the same rescue before removal. GrabHistory
 * supplies the holder records, Grace then blocks destruction and every void Break method for a set
 * time, and Diag writes optional troubleshooting logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

[BepInPlugin("com.example.pitrescue", "PitRescue", "0.6.3")]
public class PitRescuePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake and static so the patch and helper classes can log through it.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// Grace length in seconds; zero or negative makes Grace.Start return without protecting
    /// anything.
    /// </summary>
    internal static ConfigEntry<float> InvincibleSeconds;
    /// <summary>アイテムだけでなくカートも救出するか</summary>
    internal static ConfigEntry<bool> RescueCart;
    /// <summary>
    /// Gates only Diag output and the OnDestroy check; rescue and refusal messages log regardless.
    /// </summary>
    internal static ConfigEntry<bool> DebugLog;

    /// <summary>
    /// Accumulates frame time so the scan runs about every 0.1 seconds instead of every frame.
    /// </summary>
    private float scanTimer;
    /// <summary>
    /// Set before the lookup, so types are searched once per session and a missing type is warned
    /// about once and never retried.
    /// </summary>
    private bool typesSearched;
    /// <summary>
    /// Stays null when PhysGrabCart is not found, and then no object is treated as a cart.
    /// </summary>
    private System.Type cartType;
    /// <summary>
    /// An object is eligible if it carries a component of any of these types.
    /// </summary>
    private readonly List<System.Type> targetTypes = new List<System.Type>();

    private void Awake()
    {
        Log = Logger;
        InvincibleSeconds = Config.Bind("General", "InvincibleSeconds", 2.5f,
            "救出したアイテムが壊れない時間（秒）。0で無効");
        RescueCart = Config.Bind("General", "RescueCart", true,
            "奈落に落ちたカートも救出する");
        DebugLog = Config.Bind("Debug", "DebugLog", true,
            "調査用の詳しいログを出す（配布前に false 推奨）");

        // Applies every [HarmonyPatch] class in this assembly: the two destroy prefixes, the Break
        // prefix and the OnDestroy diagnostic.
        new Harmony("com.example.pitrescue").PatchAll();
        Log.LogInfo("PitRescue 0.6.3 loaded");
    }

    private void Update()
    {
        scanTimer += Time.deltaTime;
        // At 60 fps each frame adds about 0.0167, so the scan runs roughly every sixth frame;
        // resetting to zero drops any leftover time.
        if (scanTimer < 0.1f) return;
        scanTimer = 0f;

        try
        {
            // On clients the scan stops here, so rescue decisions run only where the master-client
            // check passes.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (SemiFunc.RunIsArena()) return;

            if (!typesSearched)
            {
                typesSearched = true;
                foreach (var name in new[] { "ValuableObject", "ItemAttributes", "PhysGrabCart" })
                {
                    var t = AccessTools.TypeByName(name);
                    if (t == null) Log.LogWarning(name + " が見つかりません");
                    else targetTypes.Add(t);
                    // cartType is assigned even when the lookup failed, leaving both it and
                    // GrabHistory.CartType null.
                    if (name == "PhysGrabCart")
                    {
                        cartType = t;
                        // 持っていた人の記録にも、カートの中身を同じ人として載せる
                        GrabHistory.CartType = t;
                    }
                }
            }

            // Looks up every PhysGrabObject in the scene each scan, so the cost grows with the
            // object count.
            foreach (PhysGrabObject obj in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(
                FindObjectsSortMode.None))
            {
                if (obj == null) continue;

                // The cart test comes first, so with RescueCart off a cart is skipped even though
                // PhysGrabCart is also in targetTypes.
                bool isCart = cartType != null && obj.GetComponent(cartType) != null;
                if (isCart && !RescueCart.Value) continue;

                bool relevant = isCart;
                if (!relevant)
                {
                    foreach (var t in targetTypes)
                        if (obj.GetComponent(t) != null) { relevant = true; break; }
                }
                if (!relevant) continue;

                // 落ちていない間は記録する。落ちた後に持っている手を結びつけるため
                GrabHistory.Record(obj);

                // Most calls just refresh the holder record and return false because the object is
                // not in a pit; carts are pushed 1.6 units past the edge, other items 1.5.
                Rescuer.TryRescue(obj,
                    obj.GetComponent<PhysGrabObjectImpactDetector>(),
                    isCart ? 1.6f : 1.5f);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the rest of this scan; the next scan starts over 0.1 seconds
            // later.
            Log.LogError("落下の確認中にエラー: " + ex);
        }
    }
}

/// <summary>ImpactDetector が消そうとしたとき</summary>
[HarmonyPatch]
static class PitDestroyPatch
{
    /// <summary>
    /// Patches every declared overload named DestroyObject.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(PhysGrabObjectImpactDetector))
            .Where(m => m.Name == "DestroyObject");

    /// <summary>
    /// Returning false skips the game's destroy; the grace check comes first so an object rescued
    /// moments ago is not removed.
    /// </summary>
    static bool Prefix(PhysGrabObjectImpactDetector __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (SemiFunc.RunIsArena()) return true;
        if (Grace.IsActive(__instance)) return false;

        var obj = __instance.GetComponent<PhysGrabObject>();
        if (obj == null) return true;

        // Recording here too catches a holder who is still grabbing at the moment of destruction.
        Diag.Seen(obj, "ImpactDetector.DestroyObject");
        GrabHistory.Record(obj);

        // The original destroy runs only when no rescue happened.
        return !Rescuer.TryRescue(obj, __instance, 1.5f);
    }
}

/// <summary>
/// PhysGrabObject.DestroyPhysGrabObject でまっすぐ消されるとき
/// </summary>
[HarmonyPatch]
static class PitDestroyGrabObjectPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(PhysGrabObject))
            .Where(m => m.Name == "DestroyPhysGrabObject");

    static bool Prefix(PhysGrabObject __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (SemiFunc.RunIsArena()) return true;

        // Without a detector no grace can apply, and TryRescue receives null, so no grace starts
        // after a rescue.
        var detector = __instance.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null && Grace.IsActive(detector)) return false;

        Diag.Seen(__instance, "PhysGrabObject.DestroyPhysGrabObject");
        GrabHistory.Record(__instance);

        return !Rescuer.TryRescue(__instance, detector, 1.5f);
    }
}

internal static class Rescuer
{
    /// <summary>
    /// Checks in order pit, below floor, then holder; it returns true only after moving the object,
    /// and any failure leaves the object untouched.
    /// </summary>
    public static bool TryRescue(PhysGrabObject obj, PhysGrabObjectImpactDetector detector, float margin)
    {
        var pos = obj.transform.position;
        var pit = FindPit(obj);
        if (pit == null)
        {
            Diag.Log("奈落が見つからない: " + obj.name + " 位置=" + pos);
            return false;
        }
        if (!HasFallen(pos))
        {
            Diag.Log("床より下に落ちていない: " + obj.name + " 位置=" + pos);
            return false;
        }

        // 落ちてから拾ったものを助けるのは目的から外れるので除く
        if (!GrabHistory.HeldByFallenPlayer(obj))
        {
            PitRescuePlugin.Log.LogInfo("持ったまま落ちていないので消えます: " + obj.name);
            return false;
        }

        // When no edge is found on the navmesh, the truck safety spawn point one unit up is the
        // fallback.
        Vector3 target;
        if (!TryFindEdge(pos, pit, margin, out target))
        {
            var spawn = TruckSafetySpawnPoint.instance;
            // With no spawn point either, the caller goes on to destroy the object.
            if (spawn == null) return false;
            target = spawn.transform.position + Vector3.up;
        }

        // 水平の向きだけ残して起こす
        var rotation = Quaternion.Euler(0, obj.transform.eulerAngles.y, 0);
        // An object tumbled to euler (80, 135, 30) comes back at (0, 135, 0).
        obj.Teleport(target, rotation);

        var body = obj.GetComponent<Rigidbody>();
        if (body != null)
        {
            // Clearing velocity keeps the falling momentum from carrying the object straight back
            // into the pit.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        // Grace is keyed by the detector's instance id, matching the lookups in the destroy and
        // Break prefixes.
        if (detector != null) Grace.Start(detector);
        // Dropping the record means a later fall needs a fresh holder record made before that
        // fall.
        GrabHistory.Forget(obj);

        PitRescuePlugin.Log.LogInfo("奈落から救出: " + obj.name
            + " 落下位置=" + pos + " 移動先=" + target);
        return true;
    }

    static bool TryFindEdge(Vector3 fallen, Collider pit, float margin, out Vector3 target)
    {
        target = Vector3.zero;
        // The probe sits half a unit above the pit collider's top, at the fallen x and z.
        var probe = new Vector3(fallen.x, pit.bounds.max.y + 0.5f, fallen.z);

        if (!NavMesh.SamplePosition(probe, out NavMeshHit onPlatform, 15f, NavMesh.AllAreas))
            return false;

        // Horizontal direction from the probe to the found floor point. Example: probe (0,5,0) and
        // hit (3,5.2,4) give outward (3,0,4), normalized (0.6,0,0.8), so a margin of 1.5 moves the
        // point by (0.9,0,1.2); if the hit lies directly below the probe the push is zero.
        var outward = onPlatform.position - probe;
        outward.y = 0f;

        var pos = onPlatform.position;
        // If no navmesh lies within 1 unit of the pushed point, the edge point itself is kept.
        if (NavMesh.SamplePosition(pos + outward.normalized * margin,
            out NavMeshHit outer, 1f, NavMesh.AllAreas))
            pos = outer.position;

        // Up to 0.2 units of random horizontal offset plus 0.8 up, so several rescued items do not
        // land in exactly the same spot.
        var jitter = UnityEngine.Random.insideUnitCircle * 0.2f;
        target = pos + new Vector3(jitter.x, 0.8f, jitter.y);
        return true;
    }

    /// <summary>
    /// No navmesh within 15 units counts as fallen; otherwise the object must be more than 1 unit
    /// below it. Example: with the floor at y=2, y=0.5 is fallen and y=1.5 is not.
    /// </summary>
    internal static bool HasFallen(Vector3 position)
    {
        if (!NavMesh.SamplePosition(position, out NavMeshHit floor, 15f, NavMesh.AllAreas))
            return true;
        return position.y < floor.position.y - 1f;
    }

    static Collider FindPit(PhysGrabObject obj)
    {
        // Starts as a 0.6 cube at the pivot, grows over the solid colliders, and is padded by 0.3
        // per side in the overlap query.
        var bounds = new Bounds(obj.transform.position, Vector3.one * 0.6f);
        foreach (var c in obj.GetComponentsInChildren<Collider>())
            if (c != null && !c.isTrigger) bounds.Encapsulate(c.bounds);

        // Searches all layers and returns trigger colliders as well as solid ones.
        var hits = Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.3f,
            Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
        foreach (var col in hits)
        {
            var hurt = col.GetComponentInParent<HurtCollider>();
            if (hurt == null) continue;
            var field = Traverse.Create(hurt).Field("deathPit");
            // Returns the first overlapping collider whose parent HurtCollider has deathPit set.
            if (field.GetValue<bool>()) return col;
        }
        return null;
    }
}

/// <summary>
/// 落ちる前に誰が持っていたかを覚えておく。
/// 落ちてから拾ったものまで助けると、塔を造って持ち出す抜け道を作ってしまう
/// </summary>
internal static class GrabHistory
{
    /// <summary>
    /// Example: a record made at t=10 is too old by t=15.5.
    /// </summary>
    private const float HoldWindow = 5f;
    /// <summary>
    /// Keyed by instance id; an entry is removed only by Forget after a successful rescue.
    /// </summary>
    private static readonly Dictionary<int, Entry> last = new Dictionary<int, Entry>();

    private class Entry
    {
        public Component Avatar;
        public float Time;
    }

    /// <summary>積まれているカートのタイプ。Plugin が見つけてから渡す</summary>
    public static Type CartType;

    public static void Record(PhysGrabObject obj)
    {
        var grabbing = Traverse.Create(obj).Field("playerGrabbing").GetValue<System.Collections.IList>();
        // Only the first grabber in the list is recorded.
        if (grabbing == null || grabbing.Count == 0) return;
        var grab = grabbing[0] as Component;
        if (grab == null) return;
        var avatar = Traverse.Create(grab).Field("playerAvatar").GetValue<Component>();
        if (avatar == null) return;

        // Each record overwrites the last, so the latest holder wins.
        RecordAs(obj, avatar);

        // カートを持っているなら、中身もその人と同じにしておく
        if (CartType != null && obj.GetComponent(CartType) != null)
        {
            // Every item counted as in the cart is credited to the cart's holder with the same
            // timestamp.
            foreach (var item in ItemsInCart(obj)) RecordAs(item, avatar);
        }
    }

    static void RecordAs(PhysGrabObject obj, Component avatar)
    {
        last[obj.GetInstanceID()] = new Entry { Avatar = avatar, Time = Time.time };
    }

    /// <summary>カートの中に入っているもの</summary>
    static HashSet<PhysGrabObject> ItemsInCart(PhysGrabObject cart)
    {
        // The set removes items found both in the cart's list and by the overlap.
        var found = new HashSet<PhysGrabObject>();

        // 中に入っていると認めたぶん
        var list = Traverse.Create(cart.GetComponent(CartType)).Field("itemsInCart").GetValue<System.Collections.IList>();
        if (list != null)
            foreach (var entry in list)
            {
                var item = entry as PhysGrabObject;
                if (item != null && item != cart) found.Add(item);
            }

        // 持って近づいただけで入ったことにならないぶん、まだ中にないものも中身とみなす
        // （持ち主を得るためなので、多めに取っても危険はない）
        var bounds = new Bounds(cart.transform.position, Vector3.zero);
        foreach (var c in cart.GetComponentsInChildren<Collider>())
            if (c != null && !c.isTrigger) bounds.Encapsulate(c.bounds);

        // The box is raised 0.4 and made 1 unit taller and 0.2 wider in x and z, reaching items
        // resting in or above the cart; triggers are ignored here.
        var hits = Physics.OverlapBox(bounds.center + Vector3.up * 0.4f,
            bounds.extents + new Vector3(0.1f, 0.5f, 0.1f),
            Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
        foreach (var col in hits)
        {
            var item = col.GetComponentInParent<PhysGrabObject>();
            if (item != null && item != cart) found.Add(item);
        }
        return found;
    }

    public static bool HeldByFallenPlayer(PhysGrabObject obj)
    {
        if (!last.TryGetValue(obj.GetInstanceID(), out var entry)) return false;
        if (Time.time - entry.Time > HoldWindow) return false;
        // Unity's overloaded comparison makes a destroyed avatar compare equal to null.
        if (entry.Avatar == null) return false;

        // 記録の後で力尽きたなら DeadSet が立っている
        bool dead = Traverse.Create(entry.Avatar).Field("deadSet").GetValue<bool>();

        // 今床より下にいる手も落下と認める。pit 本体を直接
        // 見に行くと、その手が奈落判定に入っているかで答えが変わるため
        bool belowFloor = Rescuer.HasFallen(entry.Avatar.transform.position);

        // Either condition alone is enough.
        return dead || belowFloor;
    }

    public static void Forget(PhysGrabObject obj)
    {
        last.Remove(obj.GetInstanceID());
    }
}

/// <summary>
/// 救出した直後の短い間は無敵にする
/// </summary>
internal static class Grace
{
    /// <summary>
    /// Maps a detector's instance id to the Time.time at which its protection ends.
    /// </summary>
    private static readonly Dictionary<int, float> until = new Dictionary<int, float>();

    public static void Start(Component detector)
    {
        float seconds = PitRescuePlugin.InvincibleSeconds.Value;
        if (seconds <= 0f) return;
        // Example: at t=100 with 2.5 seconds, protection lasts until 102.5; a second rescue
        // overwrites the end time.
        until[detector.GetInstanceID()] = Time.time + seconds;
    }

    public static bool IsActive(Component detector)
    {
        int id = detector.GetInstanceID();
        if (!until.TryGetValue(id, out float end)) return false;
        // Expired entries are removed the first time they are checked after expiry.
        if (Time.time < end) return true;
        until.Remove(id);
        return false;
    }
}

/// <summary>どう壊れるものでも無敵期間中は無視する</summary>
[HarmonyPatch]
static class GraceBreakPatch
{
    /// <summary>
    /// Patches every void method whose name starts with Break, whatever its parameters.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(PhysGrabObjectImpactDetector))
            .Where(m => m.Name.StartsWith("Break") && m.ReturnType == typeof(void));

    static bool Prefix(PhysGrabObjectImpactDetector __instance)
        => !Grace.IsActive(__instance);
}

/// <summary>
/// 調査用。「奈落に落ちたのにログが出ず消えた」場合に、
/// 落ちた後の実際の処理を見るためのログ
/// </summary>
internal static class Diag
{
    /// <summary>
    /// Maps instance id to the time an object was last seen on a patched destroy route.
    /// </summary>
    private static readonly Dictionary<int, float> seen = new Dictionary<int, float>();

    public static void Log(string message)
    {
        if (!PitRescuePlugin.DebugLog.Value) return;
        PitRescuePlugin.Log.LogInfo("[調査] " + message);
    }

    public static void Seen(PhysGrabObject obj, string route)
    {
        seen[obj.GetInstanceID()] = Time.time;
        Log("消す処理を検知(" + route + "): " + obj.name + " 位置=" + obj.transform.position);
    }

    public static bool WasSeen(PhysGrabObject obj)
    {
        // A sighting counts for 3 seconds.
        return seen.TryGetValue(obj.GetInstanceID(), out float at) && Time.time - at < 3f;
    }
}

/// <summary>どこを通っても取りこぼさないための最後の網</summary>
[HarmonyPatch]
static class DiagDestroyPatch
{
    static System.Reflection.MethodBase Target() =>
        AccessTools.DeclaredMethod(typeof(PhysGrabObject), "OnDestroy");

    /// <summary>
    /// When PhysGrabObject declares no OnDestroy, Harmony skips this patch class entirely.
    /// </summary>
    static bool Prepare() => Target() != null;

    static System.Reflection.MethodBase TargetMethod() => Target();

    static void Prefix(PhysGrabObject __instance)
    {
        try
        {
            if (!PitRescuePlugin.DebugLog.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Objects seen on a patched route in the last 3 seconds were already logged there.
            if (Diag.WasSeen(__instance)) return;

            var pos = __instance.transform.position;
            // Uses a 30-unit search, wider than the 15 in HasFallen; with no floor found nothing
            // is logged.
            if (!NavMesh.SamplePosition(pos, out NavMeshHit floor, 30f, NavMesh.AllAreas)) return;
            // The same one-unit-below-floor test as HasFallen.
            if (pos.y >= floor.position.y - 1f) return;

            Diag.Log("modが検知できない方法で消えました: " + __instance.name + " 位置=" + pos);
        }
        catch { }
    }
}
