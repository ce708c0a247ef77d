// Stand-in for the engine's runtime services (UnityEngine): time, keyboard, the log callback and
// the enums that the plug-in names.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime => Host.Frames * Host.FrameSeconds;
        public static float realtimeSinceStartup => Host.Frames * Host.FrameSeconds;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Host.Held.Contains(key);
    }

    public static class Application
    {
        /// <summary>A delegate wrapper made from a managed Action, as the IL2CPP bridge makes them.</summary>
        public sealed class LogCallback
        {
            private readonly Action<string, string, LogType> action;
            private LogCallback(Action<string, string, LogType> action) => this.action = action;

            public static implicit operator LogCallback(Action<string, string, LogType> action) =>
                action is null ? null : new LogCallback(action);

            public static LogCallback operator +(LogCallback a, LogCallback b) =>
                (Action<string, string, LogType>)Delegate.Combine(a?.action, b?.action);

            public static LogCallback operator -(LogCallback a, LogCallback b) =>
                (Action<string, string, LogType>)Delegate.Remove(a?.action, b?.action);

            public void Invoke(string condition, string stackTrace, LogType type) => action(condition, stackTrace, type);
        }

        public static LogCallback logMessageReceived { get; set; }

        /// <summary>How the engine logs an exception that a behaviour or a render let escape.</summary>
        internal static void Report(Exception thrown) =>
            logMessageReceived?.Invoke($"{thrown.GetType().Name}: {thrown.Message}", thrown.StackTrace ?? "", LogType.Exception);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }
    public enum RenderingPath { Forward = 1, DeferredShading = 3 }
    public enum KeyCode { F9 = 290, RightControl = 305 }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
