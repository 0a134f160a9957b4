// Stand-in for REPOLib's modules (Enemies, Items, Commands, NetworkedEvent): headless, not
// REPOLib's code.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    // Monsters added by mods, and spawning any monster.
    public static class Enemies
    {
        public static List<EnemySetup> RegisteredEnemies { get; } = new List<EnemySetup>();

        // Instantiates the setup's prefabs at the point; each is spawned unless spawnDespawned.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            return EnemyDirector.Spawn(enemySetup, position, rotation, spawnDespawned);
        }
    }

    // The game's items, and spawning one the way the game spawns an item the team owns.
    public static class Items
    {
        private static int _spawned;

        public static List<Item> AllItems => Content.AllItems;

        // The spawned item gets an instance name and is entered in the run's item stats.
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            GameObject go = UnityEngine.Object.Instantiate(item.prefab, position, rotation);
            ItemAttributes attributes = go.GetComponent<ItemAttributes>();
            attributes.instanceName = item.name + "/" + ++_spawned;
            StatsManager stats = StatsManager.instance;
            stats.item[attributes.instanceName] = item.name;
            stats.itemStatBattery[attributes.instanceName] = 100;
            stats.takenItemNames.Add(attributes.instanceName);
            return go;
        }
    }

    // Chat commands added by mods.
    public static class Commands
    {
        public static void RegisterCommand(DebugCommandHandler.ChatCommand command)
        {
            DebugCommandHandler.Commands[command.Name] = command;
        }
    }

    // A named network event. Headless there is no network: raised events are recorded and
    // printed, and the host delivers an event to its handler as if another peer had raised it.
    public sealed class NetworkedEvent
    {
        private static readonly List<NetworkedEvent> All = new List<NetworkedEvent>();

        // Every event raised: its name, content and receivers.
        public static readonly List<(string Name, object Content, ReceiverGroup Receivers)> Raised =
            new List<(string Name, object Content, ReceiverGroup Receivers)>();

        public string Name { get; }
        public Action<EventData> EventAction { get; }

        // Registers the event by name; a second event of the same name replaces the first.
        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            EventAction = eventAction;
            int index = All.FindIndex(e => e.Name == name);
            if (index >= 0) All[index] = this;
            else All.Add(this);
        }

        // HOST-FACING: the names of the registered events.
        public static IReadOnlyList<string> Registered => All.ConvertAll(e => e.Name);

        public void RaiseEvent(object content, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Raised.Add((Name, content, raiseEventOptions.Receivers));
            Console.WriteLine("[net] " + Name + " -> " + raiseEventOptions.Receivers);
        }

        // HOST-FACING: runs the named event's handler as if the event came from another peer.
        public static void Deliver(string name, object content)
        {
            All.Find(e => e.Name == name).EventAction(new EventData { CustomData = content });
        }
    }
}
