// Stand-in for Unity's editor windows and menus (EditorWindow, MenuItem, Selection, the Project
// window's name editing, dialogs, icons, the toolbar search field). Windows live in memory; the
// host reads their element trees. Dialogs are answered yes and name edits accept the proposed
// name, as a user clicking through would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor.ProjectWindowCallback;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public bool validate;
        public int priority;

        public MenuItem(string itemName, bool isValidateFunction = false, int priority = 1000)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }
    }

    public class EditorWindow : ScriptableObject
    {
        /// <summary>Every open window, the focused one last.</summary>
        internal static readonly List<EditorWindow> windows = new List<EditorWindow>();
        /// <summary>The text of the last ShowNotification.</summary>
        internal string notification;
        VisualElement m_root;

        public VisualElement rootVisualElement => m_root ??= new VisualElement();
        public GUIContent titleContent { get; set; } = new GUIContent();
        public Vector2 minSize { get; set; }

        /// <summary>The open window of that type, focused, or a new one, which gets OnEnable as Unity gives it.</summary>
        public static T GetWindow<T>(string title) where T : EditorWindow
        {
            T window = windows.OfType<T>().FirstOrDefault();
            if (window != null)
            {
                // Focused: the last in the list.
                windows.Remove(window);
                windows.Add(window);
                return window;
            }
            window = CreateInstance<T>();
            window.titleContent = new GUIContent(title);
            windows.Add(window);
            window.SendMessage("OnEnable");
            return window;
        }

        public void ShowNotification(GUIContent notification) => this.notification = notification.text;

        public void Repaint() { }

        /// <summary>Calls the most derived message method of that name, public or not.</summary>
        void SendMessage(string methodName)
        {
            for (Type type = GetType(); type != typeof(EditorWindow); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                method.Invoke(this, null);
                return;
            }
        }
    }

    public static class Selection
    {
        public static Object[] objects { get; set; } = new Object[0];

        public static Object activeObject
        {
            get => objects.Length > 0 ? objects[0] : null;
            set => objects = value == null ? new Object[0] : new[] { value };
        }
    }

    public static class ProjectWindowUtil
    {
        /// <summary>Unity lets the user type the name and runs the action once it is confirmed; here the proposed name is accepted.</summary>
        public static void StartNameEditingIfProjectWindowExists(int instanceID, EndNameEditAction endAction, string pathName, Texture2D icon, string resourceFile)
        {
            Console.WriteLine($"[Editor] name editing: {pathName} accepted");
            EditorApplication.delayCall += () => endAction.Action(instanceID, pathName, resourceFile);
        }
    }

    public static class EditorGUIUtility
    {
        public static GUIContent IconContent(string name) => new GUIContent { image = new Texture2D { name = name } };

        public static void PingObject(Object obj) => Console.WriteLine($"[Editor] pinged {AssetDatabase.GetAssetPath(obj)}");
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok, string cancel)
        {
            Console.WriteLine($"[Dialog] {title}: {message} [{ok}] [{cancel}] -> {ok}");
            return true;
        }
    }
}

namespace UnityEditor.ProjectWindowCallback
{
    public abstract class EndNameEditAction : ScriptableObject
    {
        public abstract void Action(int instanceId, string pathName, string resourceFile);
        public virtual void Cancelled(int instanceId, string pathName, string resourceFile) { }
    }
}

namespace UnityEditor.UIElements
{
    public class ToolbarSearchField : BaseField<string> { public string placeholderText { get; set; } }
}
