// Stand-in for the Unity engine and its Mathematics package: the frame counter and int2.
namespace UnityEngine
{
    public static class Time
    {
        // Advanced by the host, once a frame.
        public static int frameCount;
    }
}

namespace Unity.Mathematics
{
    public struct int2(int x, int y)
    {
        public int x = x;
        public int y = y;

        public override string ToString() => $"({x}, {y})";
    }
}
