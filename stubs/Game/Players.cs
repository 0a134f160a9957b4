// Stand-in for the game's players (PlayerAvatar, PlayerHealth, PlayerDeathHead,
// PlayerController): headless, invented content.
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// One player in the level: owned through its PhotonView, dies into a death head and can be revived.
public sealed class PlayerAvatar : MonoBehaviour
{
    public string playerName;
    public bool deadSet;
    public bool isDisabled;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PhotonView photonView;

    // Builds the avatar of one Photon player (a root object of the level's scene).
    internal static PlayerAvatar Create(Player owner, Vector3 position)
    {
        var go = new GameObject("Player Avatar " + owner.NickName);
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        view.Owner = owner;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = owner.NickName;
        avatar.photonView = view;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;

        // The head stays hidden until the player dies.
        var head = new GameObject("Death Head");
        head.transform.SetParent(go.transform, false);
        head.SetActive(false);
        avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.physGrabObject = head.AddComponent<PhysGrabObject>();
        return avatar;
    }

    // The player dies: disabled, and its head lies where it died.
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        GameObject head = playerDeathHead.gameObject;
        head.transform.position = transform.position;
        head.SetActive(true);
        Console.WriteLine("[player] " + playerName + " died");
    }

    // The player comes back with little health where its head lies.
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        Vector3 at = playerDeathHead.transform.position;
        deadSet = false;
        isDisabled = false;
        playerHealth.health = 1;
        transform.position = at;
        playerDeathHead.transform.localPosition = Vector3.zero;
        playerDeathHead.gameObject.SetActive(false);
        Console.WriteLine("[player] " + playerName + " revived");
    }
}

// A player's health.
public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;

    // With savingGrace a blow that would kill a player above 1 health leaves 1 instead.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (playerAvatar.deadSet) return;
        health -= damage;
        if (health <= 0 && savingGrace && health + damage > 1) health = 1;
        if (health > 0) return;
        playerAvatar.PlayerDeath(enemyIndex);
    }

    // Heals a living player up to the maximum.
    public void HealOther(int healAmount, bool effect)
    {
        if (playerAvatar.deadSet) return;
        health = Mathf.Min(health + healAmount, maxHealth);
    }
}

// A dead player's head, which others can carry (it has a PhysGrabObject).
public sealed class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

// The local player's movement settings.
public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float CustomGravity = 30f;

    private void Awake()
    {
        instance = this;
    }
}
