// Stand-in only, not part of Unity's API: the engine's part of a frame, and the calls with which a
// host (the example, the tests) presses keys, moves the mouse, clicks a button and reads the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>What GUI drew in the last frame: rectangles, with the text of each label.</summary>
        public static readonly List<(Rect Rect, string Text)> Drawn = new List<(Rect Rect, string Text)>();
        private static readonly HashSet<KeyCode> Tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Advances time, calls Update on every enabled behaviour of every active object,
        /// then OnGUI for a Repaint, then clears the frame's presses and mouse movement.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            Each(behaviours, "Update");
            Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Each(behaviours, "OnGUI");
            Event.current = null;
            Input.Pressed.Clear();
            Input.Held.ExceptWith(Tapped);
            Tapped.Clear();
            Input.MouseX = Input.MouseY = 0f;
        }

        /// <summary>Presses the key for the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            Hold(key);
            Tapped.Add(key);
        }

        public static void Hold(KeyCode key)
        {
            if (Input.Held.Add(key))
            {
                Input.Pressed.Add(key);
            }
        }

        public static void Release(KeyCode key) => Input.Held.Remove(key);

        /// <summary>The mouse moves by dx, dy during the next frame.</summary>
        public static void MoveMouse(float dx, float dy)
        {
            Input.MouseX = dx;
            Input.MouseY = dy;
        }

        /// <summary>Every text on screen: enabled, in an active object, and not empty.</summary>
        public static List<Text> VisibleTexts()
        {
            return Object.Live.OfType<Text>().Where(t => t.enabled && t.gameObject.activeInHierarchy && t.text != "").ToList();
        }

        /// <summary>Clicks the visible button whose label reads so; false where there is none.</summary>
        public static bool Click(string label)
        {
            var button = VisibleTexts().Where(t => t.text == label && t.transform.parent != null)
                .Select(t => t.transform.parent.gameObject.GetComponent<Button>()).FirstOrDefault(b => b != null && b.enabled);
            button?.onClick.Invoke();
            return button != null;
        }

        private static void Each(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var behaviour in behaviours.Where(b => b != null && b.enabled && b.gameObject.activeInHierarchy))
            {
                Call(behaviour, message);
            }
        }

        internal static void Call(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                method = Messages[key] = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}
