// Stand-in for UnityEngine (no registry serves it): Time, Application, Screen, QualitySettings, FullScreenMode, Debug, SceneManagement.
using System;

namespace UnityEngine
{
    public partial class Time
    {
        internal static double frameTime, fixedClock, realClock;
        internal static float frameDelta = 1f / 60f;
        internal static bool inFixedStep;
        public static float time => (float)(inFixedStep ? fixedClock : frameTime);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)fixedClock;
        public static float unscaledTime => (float)frameTime;
        public static float unscaledDeltaTime => frameDelta;
        // The stand-in clock: each simulated frame takes its own length of "real" time, so runs are repeatable.
        public static float realtimeSinceStartup => (float)realClock;
        public static int frameCount { get; internal set; }
        public static int captureFramerate { get; set; }
    }

    public partial class Application
    {
        /// <summary>
        /// Always true here, unlike Unity, where it follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => StandIn.Loop.QuitRequested = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public partial class QualitySettings : Object
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public partial class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
    }

    public partial class SceneManager
    {
        internal static string activeName = "title";
        public static Scene GetActiveScene() => new Scene { name = activeName };
        // Loads at once: every object not marked DontDestroyOnLoad is destroyed and the active scene is renamed.
        public static void LoadScene(string sceneName)
        {
            StandIn.Loop.DestroyScene();
            activeName = sceneName;
        }
    }
}
