// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements) and the IMGUI types the editor windows
// use: an element tree in memory that the host reads and clicks. A ListView makes and binds one
// row per item, so every row can be read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIContent
    {
        public string text;
        public Texture image;

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }
}

namespace UnityEngine.UIElements
{
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum DisplayStyle { Flex, None }
    public enum HelpBoxMessageType { None, Info, Warning, Error }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color v) { value = v; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    /// <summary>An element's inline style; lengths are plain pixels.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Unity types these style properties as StyleFloat, StyleLength, StyleEnum and similar
        /// wrappers that can also carry keywords; here each is a bare value, and nothing in this
        /// stub lays elements out by them.
        /// </summary>
        FlexDirection flexDirection { get; set; }
        Align alignItems { get; set; }
        Wrap flexWrap { get; set; }
        DisplayStyle display { get; set; }
        TextAnchor unityTextAlign { get; set; }
        FontStyle unityFontStyleAndWeight { get; set; }
        StyleColor color { get; set; }
        float flexGrow { get; set; }
        float fontSize { get; set; }
        float width { get; set; }
        float minWidth { get; set; }
        float height { get; set; }
        float marginLeft { get; set; }
        float marginRight { get; set; }
        float marginTop { get; set; }
        float marginBottom { get; set; }
        float paddingLeft { get; set; }
        float paddingRight { get; set; }
        float paddingTop { get; set; }
        float paddingBottom { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public FlexDirection flexDirection { get; set; }
        public Align alignItems { get; set; }
        public Wrap flexWrap { get; set; }
        public DisplayStyle display { get; set; }
        public TextAnchor unityTextAlign { get; set; }
        public FontStyle unityFontStyleAndWeight { get; set; }
        public StyleColor color { get; set; }
        public float flexGrow { get; set; }
        public float fontSize { get; set; }
        public float width { get; set; }
        public float minWidth { get; set; }
        public float height { get; set; }
        public float marginLeft { get; set; }
        public float marginRight { get; set; }
        public float marginTop { get; set; }
        public float marginBottom { get; set; }
        public float paddingLeft { get; set; }
        public float paddingRight { get; set; }
        public float paddingTop { get; set; }
        public float paddingBottom { get; set; }
    }

    public class StyleSheet : ScriptableObject { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public object currentTarget { get; internal set; }
        internal bool propagationStopped;
        /// <summary>
        /// Only sets a flag that nothing here reads.
        /// </summary>
        public void StopPropagation() => propagationStopped = true;
    }

    public class MouseDownEvent : EventBase
    {
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
    }

    public class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public abstract class Manipulator
    {
        public VisualElement target { get; set; }
    }

    public class Clickable : Manipulator
    {
        public event Action clicked;
        public Clickable(Action handler) { clicked = handler; }

        /// <summary>What a click on the target does; the host's mouse.</summary>
        internal void Invoke() => clicked?.Invoke();
    }

    public class VisualElement
    {
        readonly List<VisualElement> m_children = new List<VisualElement>();
        readonly List<(Type type, Action<EventBase> callback)> m_callbacks = new List<(Type, Action<EventBase>)>();
        internal readonly List<Manipulator> manipulators = new List<Manipulator>();
        internal readonly List<string> classes = new List<string>();

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public bool focusable { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public List<StyleSheet> styleSheets { get; } = new List<StyleSheet>();
        public VisualElement parent { get; private set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void Add(VisualElement child)
        {
            child.parent?.m_children.Remove(child);
            child.parent = this;
            m_children.Add(child);
        }

        public void Clear()
        {
            foreach (VisualElement child in m_children)
                child.parent = null;
            m_children.Clear();
        }

        public IEnumerable<VisualElement> Children() => m_children;

        /// <summary>The first element of the subtree, this one included, of that type and name.</summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T self && (name == null || self.name == name))
                return self;
            return m_children.Select(c => c.Q<T>(name)).FirstOrDefault(e => e != null);
        }

        /// <summary>
        /// Class names only collect here; Unity matches them against the element's style sheets,
        /// which nothing does in this stub.
        /// </summary>
        public void AddToClassList(string className) => classes.Add(className);

        public void AddManipulator(Manipulator manipulator)
        {
            manipulator.target = this;
            manipulators.Add(manipulator);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase =>
            m_callbacks.Add((typeof(TEventType), evt => callback((TEventType)evt)));

        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>Hands the event to this element's callbacks of its type.</summary>
        internal void SendEvent(EventBase evt)
        {
            evt.currentTarget = this;
            // Runs the matching callbacks at once, by exact event type, on this element only;
            // Unity dispatches through the panel with trickle-down and bubble-up phases, so
            // ancestors' callbacks would also see the event.
            foreach (var (type, callback) in m_callbacks.ToList())
                if (type == evt.GetType())
                    callback(evt);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; }

        public Button(Action clickEvent)
        {
            clickable = new Clickable(clickEvent);
            AddManipulator(clickable);
        }
    }

    public class HelpBox : VisualElement
    {
        public string text { get; set; }
        public HelpBoxMessageType messageType { get; set; }

        public HelpBox(string text, HelpBoxMessageType messageType)
        {
            this.text = text;
            this.messageType = messageType;
        }
    }

    /// <summary>A field that tells its callbacks when its value changes, except through SetValueWithoutNotify.</summary>
    public class BaseField<TValueType> : VisualElement
    {
        TValueType m_value;

        public TValueType value
        {
            get => m_value;
            set
            {
                // Unity sends the change event only while the field is in a panel and otherwise
                // just stores the value; here it goes to this element's callbacks whether the
                // field is attached or not.
                if (EqualityComparer<TValueType>.Default.Equals(m_value, value))
                    return;
                var evt = new ChangeEvent<TValueType> { previousValue = m_value, newValue = value };
                m_value = value;
                SendEvent(evt);
            }
        }

        public void SetValueWithoutNotify(TValueType newValue) => m_value = newValue;

        public bool RegisterValueChangedCallback(EventCallback<ChangeEvent<TValueType>> callback)
        {
            RegisterCallback(callback);
            return true;
        }
    }

    public class Toggle : BaseField<bool> { }

    public class ListView : VisualElement
    {
        IList m_itemsSource;

        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; }
        public int selectedIndex { get; set; } = -1;
        public bool showBorder { get; set; }
        public bool reorderable { get; set; }

        public IList itemsSource
        {
            get => m_itemsSource;
            set { m_itemsSource = value; lock (s_pendingLayout) s_pendingLayout.Add(this); }
        }

        static readonly List<ListView> s_pendingLayout = new List<ListView>();

        /// <summary>Unity makes and binds the rows when it lays the view out on a later editor tick; the host calls this each tick.</summary>
        internal static void LayOutPending()
        {
            ListView[] pending;
            lock (s_pendingLayout)
            {
                pending = s_pendingLayout.Distinct().ToArray();
                s_pendingLayout.Clear();
            }
            foreach (ListView view in pending)
                view.Rebuild();
        }

        public ListView(IList itemsSource, float itemHeight = -1, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null)
        {
            fixedItemHeight = itemHeight;
            this.makeItem = makeItem;
            this.bindItem = bindItem;
            this.itemsSource = itemsSource;
        }

        /// <summary>Makes and binds a row for every item.</summary>
        public void Rebuild()
        {
            // Rows become direct children of the view, which is how the host tells a row (its
            // parent is the ListView); in Unity they sit in the view's inner scroll container, and
            // only rows in sight are made and reused. fixedItemHeight and selectedIndex play no
            // part here.
            Clear();
            if (m_itemsSource == null || makeItem == null)
                return;
            for (int i = 0; i < m_itemsSource.Count; i++)
            {
                VisualElement row = makeItem();
                Add(row);
                bindItem?.Invoke(row, i);
            }
        }
    }
}
