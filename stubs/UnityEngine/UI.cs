// Stand-in for UnityEngine (no registry serves it): UnityEngine.Events, Canvas, RenderMode, UnityEngine.UI Button, Unity.Profiling recorders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract partial class UnityEventBase { }

    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        // A root overlay canvas covers the screen: its centre sits at the screen centre, one unit per pixel.
        void Awake()
        {
            if (renderMode == RenderMode.ScreenSpaceOverlay && transform.parent == null)
                transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Selectable : MonoBehaviour
    {
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace Unity.Profiling
{
    public partial struct ProfilerCategory
    {
        public string Name { get; private set; }
        public static ProfilerCategory Any => new ProfilerCategory { Name = "Any" };
    }

    // The stand-in host has one counter, "Main Thread": each frame the loop steps gives a sample, its wall
    // time in nanoseconds. Nothing renders or presents, so every other counter never receives a sample.
    public partial struct ProfilerRecorder : IDisposable
    {
        bool valid;
        int from;
        public string StatName { get; private set; }
        public int Capacity { get; private set; }
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1)
            => new ProfilerRecorder { valid = true, StatName = statName, Capacity = capacity, from = StandIn.Loop.StepsDone };
        public bool Valid => valid;
        public int Count => valid && StatName == "Main Thread" ? Math.Min(Capacity, StandIn.Loop.StepsDone - from) : 0;
        public long LastValue => Count > 0 ? StandIn.Loop.LastStepNanoseconds : 0;
        public void Dispose() => valid = false;
    }
}
