// Stand-in for the Unity engine: a plain MonoBehaviour and the frame time, set by whatever runs the frames.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // Calls the named message method (Awake, Update, OnDestroy), public or not, as the engine does.
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
    }
}
