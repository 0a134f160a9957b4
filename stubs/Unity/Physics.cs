// Stand-in for UnityEngine.Physics: headless, written from the plug-in's calls; not Unity's code.
// There is no simulation; the global gravity is kept as set.
namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }
}
