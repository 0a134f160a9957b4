// Stand-in for the Photon event types (RaiseEventOptions, ReceiverGroup, SendOptions, EventData; not Photon's code).
namespace Photon.Realtime
{
    /// <summary>Who gets a raised event.</summary>
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>How an event travels; only reliability matters without a transport.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability { get; set; }
    }

    /// <summary>An event as a receiver sees it: its code, its content and the sender's actor number.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
    }
}
