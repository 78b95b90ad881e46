// Stand-ins for the game's own classes, not the game: the fields and methods that PitRescue reads or
// patches, each doing the plain thing its name says. Patched methods are kept from inlining so that
// Harmony can hook them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>Set by the host in place of the network and run state.</summary>
    public static bool masterClientOrSingleplayer = true, runIsArena;

    public static bool IsMasterClientOrSingleplayer() => masterClientOrSingleplayer;
    public static bool RunIsArena() => runIsArena;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool deadSet;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject() => Destroy(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() { }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject() => Destroy(gameObject);

    /// <summary>Breaking destroys the object outright.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break() => Destroy(gameObject);
}

public class PhysGrabCart : MonoBehaviour
{
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
}

public class ValuableObject : MonoBehaviour { }

public class ItemAttributes : MonoBehaviour { }

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}
