// Stand-in for the game's ZInput (button and key polling, scroll wheel, pointer and device mode).
// Scriptable: Press/PressKey/Scroll make a press that is seen during exactly the next frame
// (Time.frameCount + 1); nothing needs to be cleared between frames.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, int> s_buttonFrame = new Dictionary<string, int>();
    private static readonly Dictionary<KeyCode, int> s_keyFrame = new Dictionary<KeyCode, int>();
    private static float s_scroll;
    private static int s_scrollFrame = -1;

    /// <summary>Stand-in only: a gamepad is the active device (the mouse is not).</summary>
    public static bool GamepadActive;
    /// <summary>Stand-in only: touch is the active device.</summary>
    public static bool TouchActive;

    /// <summary>Where the pointer is, in screen pixels.</summary>
    public static Vector2 pointerPosition { get; set; }

    /// <summary>Stand-in only: the named button goes down in the next frame.</summary>
    public static void Press(string button) { s_buttonFrame[button] = Time.frameCount + 1; }

    /// <summary>Stand-in only: the key goes down in the next frame.</summary>
    public static void PressKey(KeyCode key) { s_keyFrame[key] = Time.frameCount + 1; }

    /// <summary>Stand-in only: the wheel turns by <paramref name="delta"/> in the next frame.</summary>
    public static void Scroll(float delta) { s_scroll = delta; s_scrollFrame = Time.frameCount + 1; }

    /// <summary>Stand-in only (tests): forgets every pending press and the device flags.</summary>
    public static void Reset()
    {
        s_buttonFrame.Clear();
        s_keyFrame.Clear();
        s_scrollFrame = -1;
        GamepadActive = TouchActive = false;
        pointerPosition = Vector2.zero;
    }

    public static bool GetButtonDown(string name) => s_buttonFrame.TryGetValue(name, out int f) && f == Time.frameCount;

    /// <summary>Forgets this frame's press of the button, so later readers in the frame don't see it.</summary>
    public static void ResetButtonStatus(string name) { s_buttonFrame.Remove(name); }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keyFrame.TryGetValue(key, out int f) && f == Time.frameCount;

    public static float GetMouseScrollWheel() => s_scrollFrame == Time.frameCount ? s_scroll : 0f;

    public static bool IsExclusiveGamepadActive() => GamepadActive;

    public static bool IsMouseActive() => !GamepadActive && !TouchActive;

    public static bool IsTouchActive() => TouchActive;
}
