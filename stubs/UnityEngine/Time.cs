// Stand-in for UnityEngine: Time (a simulated clock advanced by Engine.Step)
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static double s_realtime;
        /// <summary>
        /// Unity measures each frame's time; this stub starts it fixed at 0.05.
        /// </summary>
        internal static float s_deltaTime = 0.05f;
        internal static int s_frameCount;

        public static float time
        {
            get { return (float)s_time; }
        }

        public static float deltaTime
        {
            get { return s_deltaTime; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)s_realtime; }
        }

        public static int frameCount
        {
            get { return s_frameCount; }
        }
    }
}
