// Stand-in for the game engine's UnityEngine API: Time, Input, Screen, Cursor, Random, Debug.
// The clock and the keys are driven by Engine.Step and Engine.PressKey.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static float fixedDeltaTime { get; set; } = 0.02f;

    internal static void Advance(float dt)
    {
        unscaledTime += dt;
        deltaTime = dt * timeScale;
        time += deltaTime;
        frameCount++;
    }

    internal static void Reset()
    {
        time = deltaTime = unscaledTime = 0f;
        frameCount = 0;
        timeScale = 1f;
        fixedDeltaTime = 0.02f;
    }
}

public static class Screen
{
    // The game window's width; a test may make it narrower, and Engine.Reset sets it back.
    public static int width { get; set; } = 1920;
    /// <summary>
    /// Height is fixed at 1080 in this stub, unlike Unity, where Screen.height reports the current
    /// window or screen height.
    /// </summary>
    public static int height => 1080;
}

public static class Input
{
    static readonly HashSet<KeyCode> s_queued = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    public static Vector3 mousePosition { get; internal set; }
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

    internal static void Queue(KeyCode key) { lock (s_queued) s_queued.Add(key); }

    internal static void BeginFrame()
    {
        s_down.Clear();
        lock (s_queued)
        {
            s_down.UnionWith(s_queued);
            s_queued.Clear();
        }
    }

    internal static void EndFrame() => s_down.Clear();

    internal static void Reset()
    {
        lock (s_queued) s_queued.Clear();
        s_down.Clear();
        mousePosition = Vector3.zero;
    }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2,
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}

// Seeded, so that a run can be repeated; Engine.Reset seeds it again.
public static class Random
{
    static System.Random s_rng = new System.Random(Engine.DefaultRandomSeed);

    public static void InitState(int seed) => s_rng = new System.Random(seed);

    // 0 to 1, both included.
    public static float value => s_rng.Next(0x1000001) / (float)0x1000000;

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive == maxExclusive) return minInclusive;
        return minInclusive < maxExclusive ? s_rng.Next(minInclusive, maxExclusive) : s_rng.Next(maxExclusive + 1, minInclusive + 1);
    }
}

public static class Debug
{
    /// <summary>
    /// Only writes the message to the standard error stream, prefixed with "Error: ". Unity sends
    /// it to its own console and log as an error entry instead.
    /// </summary>
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
}
