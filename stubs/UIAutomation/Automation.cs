// Stand-in for Windows UI Automation (System.Windows.Automation, UIAutomationClient), which Mono
// lacks. No other program's windows are seen here: FromHandle finds no element, and no focus
// change is ever reported.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }
    public enum ToggleState { Off, On, Indeterminate }

    public class AutomationIdentifier { }
    public sealed class AutomationProperty : AutomationIdentifier { }
    public sealed class AutomationPattern : AutomationIdentifier { }

    public sealed class ControlType
    {
        public static readonly ControlType Button = new ControlType(), CheckBox = new ControlType(), RadioButton = new ControlType(),
            Hyperlink = new ControlType(), ComboBox = new ControlType(), Edit = new ControlType(), ListItem = new ControlType(),
            List = new ControlType(), Menu = new ControlType(), ToolTip = new ControlType(), Text = new ControlType();
    }

    public class Condition { public static readonly Condition TrueCondition = new Condition(); }
    public sealed class PropertyCondition : Condition { public PropertyCondition(AutomationProperty property, object value) { } }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        public struct AutomationElementInformation
        {
            public string Name { get; internal set; }
            public ControlType ControlType { get; internal set; }
            public int NativeWindowHandle { get; internal set; }
        }
        AutomationElement() { }
        public AutomationElementInformation Current { get; private set; }
        /// <summary>No window of another program is seen here.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd) { throw new ElementNotAvailableException(); }
        /// <summary>
        /// FindFirst always gives null and FindAll an empty collection here, where UI Automation
        /// searches the element's tree.
        /// </summary>
        public AutomationElement FindFirst(TreeScope scope, Condition condition) { return null; }
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { return new AutomationElementCollection(); }
        /// <summary>
        /// No pattern is ever supported here; UI Automation fills patternObject when the element
        /// supports the pattern.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) { patternObject = null; return false; }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> itens = new List<AutomationElement>();
        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public class ElementNotAvailableException : InvalidOperationException { }

    public sealed class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public struct TogglePatternInformation { public ToggleState ToggleState { get; internal set; } }
        public TogglePatternInformation Current { get; private set; }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        /// <summary>
        /// Always null here, as if every element were the root of the tree.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) { return null; }
    }

    public sealed class AutomationFocusChangedEventArgs : EventArgs { }
    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    public static class Automation
    {
        /// <summary>Kept, and never called: no focus change is reported here.</summary>
        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler) { }
        public static void RemoveAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler) { }
    }
}
