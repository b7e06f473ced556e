// Stand-in for the Unity engine: GUILayout in immediate mode without drawing. Each control drawn is
// recorded with the value it returns; a host or test answers controls in advance (a click, a toggle,
// a slider value) through the stand-in-only Answer.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public sealed class GUILayoutOption
{
    internal GUILayoutOption()
    {
    }
}

public static class GUILayout
{
    static readonly List<Control> drawn = new List<Control>();
    static readonly List<KeyValuePair<string, object>> answers = new List<KeyValuePair<string, object>>();

    public sealed class Control
    {
        internal Control(string kind, string text, object value)
        {
            Kind = kind;
            Text = text;
            Value = value;
        }

        public string Kind { get; }
        public string Text { get; }
        public object Value { get; }
    }

    public static IReadOnlyList<Control> Drawn => drawn;

    public static void ClearDrawn()
    {
        drawn.Clear();
    }

    // Used once, by the next control whose text starts with key, or, for a control without text, whose kind is key.
    public static void Answer(string key, object value)
    {
        answers.Add(new KeyValuePair<string, object>(key, value));
    }

    internal static void BeginGuiFrame()
    {
        drawn.Clear();
    }

    internal static void ResetAll()
    {
        drawn.Clear();
        answers.Clear();
    }

    public static bool Button(string text, params GUILayoutOption[] options)
    {
        bool clicked = TryTake("Button", text, out object answer) && Convert.ToBoolean(answer, CultureInfo.InvariantCulture);
        return Record("Button", text, clicked);
    }

    public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
    {
        if (TryTake("Toggle", text, out object answer))
        {
            value = Convert.ToBoolean(answer, CultureInfo.InvariantCulture);
        }
        return Record("Toggle", text, value);
    }

    public static void Label(string text, params GUILayoutOption[] options)
    {
        Record<object>("Label", text, null);
    }

    public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
    {
        if (TryTake("HorizontalSlider", null, out object answer))
        {
            value = Mathf.Clamp(Convert.ToSingle(answer, CultureInfo.InvariantCulture), Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }
        return Record("HorizontalSlider", null, value);
    }

    public static void Space(float pixels)
    {
        Record("Space", null, pixels);
    }

    public static void BeginVertical(params GUILayoutOption[] options)
    {
        Record<object>("BeginVertical", null, null);
    }

    public static void EndVertical()
    {
        Record<object>("EndVertical", null, null);
    }

    public static GUILayoutOption Width(float width)
    {
        // The width is ignored and the option has no effect here, whereas Unity's option fixes the
        // control's width.
        return new GUILayoutOption();
    }

    static bool TryTake(string kind, string text, out object answer)
    {
        for (int i = 0; i < answers.Count; i++)
        {
            string key = answers[i].Key;
            if (text != null ? text.StartsWith(key, StringComparison.Ordinal) : key == kind)
            {
                answer = answers[i].Value;
                answers.RemoveAt(i);
                return true;
            }
        }
        answer = null;
        return false;
    }

    static T Record<T>(string kind, string text, T value)
    {
        drawn.Add(new Control(kind, text, value));
        return value;
    }
}
