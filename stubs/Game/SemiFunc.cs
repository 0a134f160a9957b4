// Stand-in for the game's SemiFunc helper class: headless, invented content.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// The game's grab-bag of static helpers that the plug-in calls.
public static class SemiFunc
{
    public enum itemType
    {
        drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack,
        mine, pocket_cart, tracker, gun, gun_shotgun
    }

    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    // A normal run level: not the shop, lobby, arena or tutorial.
    public static bool RunIsLevel() =>
        Current != null && !RunIsShop() && !RunIsLobby() && !RunIsArena() && !RunIsTutorial();

    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;

    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;

    public static bool RunIsArena() => Current != null && RunManager.instance.levelArena.Contains(Current);

    public static bool RunIsTutorial() => Current != null && Current == RunManager.instance.levelTutorial;

    // Level generation reads this to size the level (the plug-in caps it while generating).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RunGetLevelsCompleted() => RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() =>
        GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    // The avatar this peer controls.
    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar avatar in PlayerGetList())
            if (avatar != null && avatar.photonView != null && avatar.photonView.IsMine) return avatar;
        return null;
    }

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    // Run currency, in thousands.
    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    // The big centre-screen message; headless, it is printed.
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
    {
        Console.WriteLine("[focus] " + message);
    }
}
