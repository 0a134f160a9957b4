// Stand-in for the game's items (Item, ItemAttributes, ItemBattery, PhysGrabObject): headless,
// invented content.
using Photon.Pun;
using UnityEngine;

// An item kind: its names, type and prefab.
public sealed class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public bool disabled;
    public GameObject prefab;
}

// Which item a spawned object is, and its name in the run's item stats.
public sealed class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
}

// A battery-powered item; the drain rate says how fast it empties.
public sealed class ItemBattery : MonoBehaviour
{
    public float batteryDrainRate = 1f;
}

// An object players can grab and carry.
public sealed class PhysGrabObject : MonoBehaviour
{
    // Removes the object, for every peer when in a room.
    public void DestroyPhysGrabObject()
    {
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}
