// Stand-in for the Unity engine: Time, Debug, Application's log event, and EngineLoop, the frame loop that
// the host and the tests drive in place of the player (stand-in only).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        static double s_Time, s_UnscaledTime;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // Unity caps deltaTime at Time.maximumDeltaTime, but this stub passes any dt through,
            // scaled only by timeScale.
            deltaTime = dt * timeScale;
            s_Time += deltaTime;
            s_UnscaledTime += dt;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    /// <summary>
    /// Only Error and Exception are declared. Their values match Unity's, which also has Assert,
    /// Warning and Log between them.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Report(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }

    // Writes to standard error and raises Application.logMessageReceived.
    public static class Debug
    {
        public static void LogError(object message)
        {
            string text = message != null ? message.ToString() : "Null";
            Console.Error.WriteLine("Error: " + text);
            Application.Report(text, "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            Console.Error.WriteLine(text + Environment.NewLine + exception.StackTrace);
            Application.Report(text, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class EngineLoop
    {
        // One frame: time, Start/FixedUpdate/Update/LateUpdate, cameras, particles, audio, then destroys.
        // A component added during a frame gets its first messages in the next one.
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Component[] frame = Component.s_Frame.ToArray();
            foreach (Component c in frame)
            {
                if (Ready(c)) EnsureStarted(c);
            }
            // FixedUpdate runs exactly once per Step, with the frame's own deltaTime. Unity calls
            // it zero or more times per frame on its fixed timestep.
            Run(frame, m => m.FixedUpdate);
            Run(frame, m => m.Update);
            Run(frame, m => m.LateUpdate);
            foreach (Camera camera in Camera.s_All.ToArray())
            {
                if (!Ready(camera)) continue;
                Guard(() => Camera.onPreCull?.Invoke(camera));
                foreach (Component c in camera.gameObject.m_Components.ToArray())
                {
                    MethodInfo onPreRender = Messages.For(c.GetType()).OnPreRender;
                    if (onPreRender != null && Ready(c)) Messages.Send(c, onPreRender);
                }
                Guard(() => Camera.onPostRender?.Invoke(camera));
            }
            Guard(() => ParticleSystem.SimulateAll(Time.deltaTime));
            Guard(() => AudioSource.AdvanceAll(Time.unscaledDeltaTime));
            Object.FlushDestroys();
        }

        // OnGUI of every active, enabled behaviour, once.
        public static void DrawGui()
        {
            GUILayout.BeginGuiFrame();
            Run(Component.s_Frame.ToArray(), m => m.OnGUI);
        }

        // Destroys every object at once (with OnDisable/OnDestroy), and puts time and settings back to
        // their start. Registered shaders and Camera callbacks stay.
        public static void Reset()
        {
            Object.DestroyAll();
            Time.Reset();
            RenderSettings.Reset();
            QualitySettings.activeColorSpace = ColorSpace.Gamma;
            GUILayout.ResetAll();
            AudioListener.ResetAll();
        }

        static bool Ready(Component c)
        {
            if (c == null || c.m_GameObject == null) return false;
            return c is Behaviour b ? b.isActiveAndEnabled : c.m_GameObject.activeInHierarchy;
        }

        static void EnsureStarted(Component c)
        {
            if (c.m_Started) return;
            c.m_Started = true;
            Messages.Send(c, Messages.For(c.GetType()).Start);
        }

        static void Run(Component[] components, Func<Messages, MethodInfo> stage)
        {
            foreach (Component c in components)
            {
                MethodInfo method = stage(Messages.For(c.GetType()));
                if (method == null || !Ready(c)) continue;
                EnsureStarted(c);
                if (Ready(c)) Messages.Send(c, method);
            }
        }

        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
