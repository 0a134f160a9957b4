// Stand-in for UnityEngine.AI's NavMeshAgent: headless, written from the plug-in's calls; not Unity's code.
// There is no navmesh; the agent keeps its movement settings as set.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
    }
}
