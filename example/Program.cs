// The host's part of a short run: builds a level with a death pit between two floors, loads PitRescue
// as BepInEx would, steps frames, and lets the pit destroy what fell. The plugin's log goes to the console.
using UnityEngine;
using UnityEngine.AI;

NavMesh.floors.Add(new Bounds(new Vector3(-6, 0, 0), new Vector3(8, 0, 10)));
NavMesh.floors.Add(new Bounds(new Vector3(6, 0, 0), new Vector3(8, 0, 10)));
var pit = new GameObject("Pit");
pit.transform.position = new Vector3(0, -6, 0);
var pitVolume = pit.AddComponent<Collider>();
pitVolume.size = new Vector3(4, 10, 10);
pitVolume.isTrigger = true;
pit.AddComponent<HurtCollider>().deathPit = true;

var player = new GameObject("Player").AddComponent<PlayerAvatar>();
var hand = player.gameObject.AddComponent<PhysGrabber>();
hand.playerAvatar = player;

PhysGrabObject Spawn(string name)
{
    var item = new GameObject(name);
    item.transform.position = new Vector3(-3, 0.5f, 0);
    item.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
    item.AddComponent<Rigidbody>();
    item.AddComponent<ValuableObject>();
    item.AddComponent<PhysGrabObjectImpactDetector>();
    return item.AddComponent<PhysGrabObject>();
}
var vase = Spawn("Vase");
var clock = Spawn("Clock");
vase.playerGrabbing.Add(hand);

var bepInEx = new GameObject("BepInEx_Manager");
bepInEx.AddComponent<PitRescuePlugin>();
void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Time.deltaTime = 0.1f;
        Time.time += 0.1f;
        bepInEx.SendMessage("Update");
    }
}

Frames(2);
System.Console.WriteLine("-- the player falls into the pit with the vase; the clock falls alone");
foreach (var fallen in new Component[] { player, vase, clock })
    fallen.transform.position = new Vector3(0.5f, -5, 0);
Frames(1);
clock.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
System.Console.WriteLine("vase at " + vase.transform.position + ", clock destroyed: " + (clock == null));
