// Stand-in for the game's chat and chat commands (ChatManager, DebugCommandHandler): headless,
// invented content.
using System;
using System.Collections.Generic;
using UnityEngine;

// The chat box: a typed line either runs a chat command or is said.
public sealed class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public bool chatActive;

    private void Awake()
    {
        instance = this;
    }

    // HOST-FACING: a line typed into the chat. "/name args..." runs that registered command if it
    // is enabled; anything else is said.
    public void Submit(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && words[0].StartsWith("/")
            && DebugCommandHandler.Commands.TryGetValue(words[0].Substring(1), out DebugCommandHandler.ChatCommand command))
        {
            if (command.IsEnabled != null && !command.IsEnabled())
            {
                Console.WriteLine("[chat] " + words[0] + " is not available");
                return;
            }
            var args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            command.Execute(false, args);
            return;
        }
        Console.WriteLine("[chat] " + text);
    }
}

// Holds the chat commands by name.
public static class DebugCommandHandler
{
    internal static readonly Dictionary<string, ChatCommand> Commands =
        new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);

    public sealed class ChatCommand
    {
        public readonly string Name;
        public readonly string Description;
        // (isConsole, args)
        public readonly Action<bool, string[]> Execute;
        public readonly Func<bool, string, string[], List<string>> Suggest;
        public readonly Func<bool> IsEnabled;
        public readonly bool DebugOnly;

        public ChatCommand(string name, string description, Action<bool, string[]> execute,
            Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            Name = name;
            Description = description;
            Execute = execute;
            Suggest = suggest;
            IsEnabled = isEnabled;
            DebugOnly = debugOnly;
        }
    }
}
