/*
 * Drives PitRescuePlugin end to end against the stubs. The constructor builds the pit level, Load
 * starts the plugin with an optional config text, Fall moves objects into the pit and Frame steps
 * time. Each test then checks positions, destruction and the captured console log. All world state
 * lives in static fields: live GameObjects, NavMesh.floors, Time, the SemiFunc flags,
 * Paths.ConfigPath, console output and process-wide Harmony patches. That is why parallel runs are
 * disabled and Dispose tears the level down. A Frame before each fall lets the plugin first see
 * the loot held on the floor.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds a level as the host would: a death pit between two floors at y=0 and a player
/// standing at OnFloor, then loads the plugin and steps frames.
/// </summary>
public class PitRescueTests : IDisposable
{
    const string Id = "com.example.pitrescue";
    /// <summary>
    /// OnFloor sits 0.5 above the left floor, which spans x -10 to -2. InPit lies inside the pit
    /// box, which spans x -2 to 2 and y -11 to -1.
    /// </summary>
    static readonly Vector3 OnFloor = new Vector3(-3, 0.5f, 0), InPit = new Vector3(0.5f, -5, 0);
    readonly StringWriter log = new StringWriter();
    readonly PlayerAvatar player;
    readonly PhysGrabber hand;
    GameObject host;

    public PitRescueTests()
    {
        // The plugin's log source writes to the console, so redirecting it here lets the tests
        // search its lines.
        Console.SetOut(log);
        // These flags are static, so a test that changed them would otherwise leak into the next
        // one.
        SemiFunc.masterClientOrSingleplayer = true;
        SemiFunc.runIsArena = false;
        NavMesh.floors.Add(new Bounds(new Vector3(-6, 0, 0), new Vector3(8, 0, 10)));
        NavMesh.floors.Add(new Bounds(new Vector3(6, 0, 0), new Vector3(8, 0, 10)));
        // The pit is a trigger box centred at (0,-6,0), sized 4×10×10, with deathPit set. The two
        // 8-wide floors leave the gap from x -2 to 2 above it.
        Volume("Pit", new Vector3(0, -6, 0), new Vector3(4, 10, 10)).AddComponent<HurtCollider>().deathPit = true;
        player = new GameObject("Player").AddComponent<PlayerAvatar>();
        player.transform.position = OnFloor;
        hand = player.gameObject.AddComponent<PhysGrabber>();
        hand.playerAvatar = player;
    }

    public void Dispose()
    {
        // Every live GameObject, the plugin host included, is destroyed and the floors are
        // emptied, because these static lists would otherwise carry into the next test's
        // constructor.
        foreach (var g in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(g);
        NavMesh.floors.Clear();
    }

    void Load(string cfg = "")
    {
        // A fresh temporary directory for each load means only the cfg text given here is read.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Id + ".cfg"), cfg);
        // Harmony patches are process-wide, so patches under this id from an earlier load are
        // removed before the new plugin instance applies its own.
        new Harmony(Id).UnpatchAll(Id);
        host = new GameObject("BepInEx_Manager");
        host.AddComponent<PitRescuePlugin>();
    }

    void Frame(float seconds = 0.1f)
    {
        Time.deltaTime = seconds;
        // Time.time is never reset, so it keeps growing across frames and across tests.
        Time.time += seconds;
        host.SendMessage("Update");
    }

    static GameObject Volume(string name, Vector3 at, Vector3 size)
    {
        var g = new GameObject(name);
        g.transform.position = at;
        var c = g.AddComponent<Collider>();
        c.size = size;
        c.isTrigger = true;
        return g;
    }

    PhysGrabObject Loot(bool held, Vector3? at = null)
    {
        // The Guid keeps names unique, which lets the OnDestroy test find its object's name in the
        // log.
        var g = new GameObject("Loot" + Guid.NewGuid());
        g.transform.position = at ?? OnFloor;
        g.AddComponent<Collider>().size = Vector3.one * 0.5f;
        g.AddComponent<Rigidbody>();
        g.AddComponent<ValuableObject>();
        g.AddComponent<PhysGrabObjectImpactDetector>();
        var loot = g.AddComponent<PhysGrabObject>();
        if (held) loot.playerGrabbing.Add(hand);
        return loot;
    }

    static void Fall(params Component[] things)
    {
        foreach (var t in things) t.transform.position = InPit;
    }

    /// <summary>
    /// Floors are at y=0 and InPit is at y=-5, so a position above zero means the object was moved
    /// back up.
    /// </summary>
    static bool Lifted(Component c) => c.transform.position.y > 0;

    [Fact]
    public void LoadPatchesTheDestroyRoutesBreakAndOnDestroy()
    {
        Load();
        Assert.Contains("PitRescue 0.6.3 loaded", log.ToString());
        // Names are sorted so the comparison does not depend on the order Harmony reports them.
        Assert.Equal(new[] { "Break", "DestroyObject", "DestroyPhysGrabObject", "OnDestroy" },
            new Harmony(Id).GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void ScanLiftsLootCarriedIntoThePitUprightToTheFarEdge()
    {
        Load();
        var loot = Loot(held: true);
        Frame();
        Fall(player, loot);
        // A tilted rotation and a downward velocity show that only the yaw of 135 survives and
        // that the velocity is cleared.
        loot.transform.rotation = Quaternion.Euler(80, 135, 30);
        loot.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, -9, 0);
        Frame();

        var at = loot.transform.position;
        // The loot must end on the right floor, which begins at x=2, at 0.8 above its surface.
        Assert.InRange(at.x, 3.3f, 3.7f);
        Assert.Equal(0.8f, at.y, 3);
        Assert.Equal(new Vector3(0, 135, 0), loot.transform.eulerAngles);
        Assert.Equal(Vector3.zero, loot.GetComponent<Rigidbody>().linearVelocity);
        Assert.Contains("奈落から救出", log.ToString());
    }

    [Fact]
    public void OnlyLootBelowTheFloorInsideADeathPitCounts()
    {
        Load();
        var besidePit = Loot(held: true);
        var inPlainHurt = Loot(held: true);
        var notBelowFloor = Loot(held: true);
        // This hurt volume has no deathPit flag and sits under the left floor, from x -8 to -4.
        Volume("Hurt", new Vector3(-6, -6, 0), new Vector3(4, 10, 10)).AddComponent<HurtCollider>();
        Frame();
        // A dead player meets the holder rule, so only position decides here.
        player.deadSet = true;
        // x=-8 is outside the pit's -2..2. The second item lies in the plain hurt volume. The
        // third item's box spans y -0.75 to -0.25, which stays above the pit's top at -1.
        besidePit.transform.position = new Vector3(-8, -3, 4);
        inPlainHurt.transform.position = new Vector3(-6, -5, 0);
        notBelowFloor.transform.position = new Vector3(1.5f, -0.5f, 0);
        Frame();

        Assert.False(Lifted(besidePit));
        Assert.False(Lifted(inPlainHurt));
        Assert.Equal(-0.5f, notBelowFloor.transform.position.y);
    }

    [Fact]
    public void WithoutAFloorNearThePitTheTruckSpawnIsUsedElseTheLootIsLost()
    {
        Load();
        // The spawn point registers itself as TruckSafetySpawnPoint.instance in Awake.
        var spawn = new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
        spawn.transform.position = new Vector3(-20, 0, 0);
        var first = Loot(held: true);
        var second = Loot(held: true);
        Frame();
        // With no floors SamplePosition finds nothing, so the expected spot is the spawn point
        // raised by one unit.
        NavMesh.floors.Clear();
        Fall(player, first);
        Frame();
        Assert.Equal(new Vector3(-20, 1, 0), first.transform.position);

        // The destroyed spawn makes instance compare equal to null. With no floor either, the
        // DestroyObject call goes through and the loot is gone.
        UnityEngine.Object.Destroy(spawn.gameObject);
        Fall(second);
        second.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        Assert.True(second == null);
    }

    [Fact]
    public void OnlyLootAFallenOrDeadHolderCarriedRecentlyIsRescued()
    {
        Load();
        var loose = Loot(held: false);
        var held = Loot(held: true);
        Frame();
        // The player still stands on the floor, so neither object is lifted and the log reports
        // that the loot will vanish.
        Fall(loose, held);
        Frame();
        Assert.False(Lifted(loose));
        Assert.False(Lifted(held));
        Assert.Contains("持ったまま落ちていないので消えます", log.ToString());

        // Once the player is dead, the held loot still lying in the pit is lifted on the next
        // frame.
        player.deadSet = true;
        Frame();
        Assert.True(Lifted(held));

        // Released and dropped again with no grabber, it stays down.
        held.playerGrabbing.Clear();
        Fall(held);
        Frame();
        Assert.False(Lifted(held));

        // Held for one frame, then released, then a 6-second frame passes before the fall; this
        // one is not rescued.
        var stale = Loot(held: true);
        Frame();
        stale.playerGrabbing.Clear();
        Frame(6f);
        Fall(stale);
        Frame();
        Assert.False(Lifted(stale));
    }

    [Fact]
    public void ACartCarriesItsHolderToItsContentsAndRescueCartOffSkipsCarts()
    {
        Load();
        var cart = Loot(held: true);
        // The cart's box is 1×0.6×1.5 around OnFloor. listed lies elsewhere but is named in
        // itemsInCart, while onTop rests 0.7 higher and is not listed.
        cart.GetComponent<Collider>().size = new Vector3(1, 0.6f, 1.5f);
        var listed = Loot(held: false, at: new Vector3(-5, 0.5f, 3));
        var onTop = Loot(held: false, at: OnFloor + new Vector3(0, 0.7f, 0));
        cart.gameObject.AddComponent<PhysGrabCart>().itemsInCart.Add(listed);
        Frame();
        // The cart is released before the fall, yet all three objects are lifted.
        cart.playerGrabbing.Clear();
        Fall(player, cart, listed, onTop);
        Frame();
        Assert.True(Lifted(cart) && Lifted(listed) && Lifted(onTop));

        // Second load with RescueCart off; the player is still in the pit from the first half.
        Load("[General]\nRescueCart = false\n");
        var skipped = Loot(held: true);
        skipped.gameObject.AddComponent<PhysGrabCart>();
        Frame();
        Fall(skipped);
        Frame();
        Assert.False(Lifted(skipped));
    }

    [Fact]
    public void BothDestroyRoutesRescueInsteadOfDestroying()
    {
        Load();
        var viaDetector = Loot(held: true);
        var viaObject = Loot(held: true);
        var loose = Loot(held: false);
        Frame();
        Fall(player, viaDetector, viaObject, loose);

        // No frame runs after the fall: the destroy calls themselves rescue the two held items,
        // while the loose one is really destroyed.
        viaDetector.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        viaObject.DestroyPhysGrabObject();
        loose.DestroyPhysGrabObject();

        Assert.True(viaDetector != null && Lifted(viaDetector));
        Assert.True(viaObject != null && Lifted(viaObject));
        Assert.True(loose == null);
    }

    [Fact]
    public void GraceBlocksBreakAndDestroyForInvincibleSeconds()
    {
        Load();
        var loot = Loot(held: true);
        var detector = loot.GetComponent<PhysGrabObjectImpactDetector>();
        Frame();
        Fall(player, loot);
        Frame();
        // Right after the rescue, Break and both destroy routes leave the loot in place.
        detector.Break();
        detector.DestroyObject();
        loot.DestroyPhysGrabObject();
        Assert.True(loot != null);
        // After a 3-second frame the same Break destroys it.
        Frame(3f);
        detector.Break();
        Assert.True(loot == null);

        // With InvincibleSeconds at 0, Break right after the rescue destroys the loot.
        Load("[General]\nInvincibleSeconds = 0\n");
        var unguarded = Loot(held: true);
        Frame();
        Fall(unguarded);
        Frame();
        unguarded.GetComponent<PhysGrabObjectImpactDetector>().Break();
        Assert.True(unguarded == null);
    }

    [Fact]
    public void OnDestroyReportsOnlyUnseenLossesBelowTheFloor()
    {
        Load();
        // unseen is below the floor and removed by Object.Destroy, outside the patched routes.
        // seen goes through DestroyObject, and onFloor is destroyed above the floor. Only unseen
        // should produce the lost-object line.
        var unseen = Loot(held: false, at: new Vector3(-6, -3, 0));
        var seen = Loot(held: false, at: InPit);
        var onFloor = Loot(held: false);
        UnityEngine.Object.Destroy(unseen.gameObject);
        seen.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        UnityEngine.Object.Destroy(onFloor.gameObject);

        var lost = log.ToString().Split('\n').Where(l => l.Contains("modが検知できない方法で消えました")).ToList();
        Assert.Single(lost);
        Assert.Contains(unseen.name, lost[0]);
    }

    [Fact]
    public void ClientsAndArenaRunsLeaveFallenLootToTheGame()
    {
        Load();
        var onClient = Loot(held: true);
        var inArena = Loot(held: true);
        Frame();
        Fall(player, onClient, inArena);

        // As a client the plugin neither lifts the loot nor blocks the destroy call.
        SemiFunc.masterClientOrSingleplayer = false;
        Frame();
        onClient.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        Assert.True(onClient == null);

        SemiFunc.masterClientOrSingleplayer = true;
        // In an arena run the fallen loot is neither lifted nor kept from destruction.
        SemiFunc.runIsArena = true;
        Frame();
        Assert.False(Lifted(inArena));
        inArena.DestroyPhysGrabObject();
        Assert.True(inArena == null);
    }
}
