// Stand-in for DevExpress WPF (core, layoutcontrol): thin subclasses of WPF's own controls.
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors.Settings")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/layoutcontrol", "DevExpress.Xpf.LayoutControl")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Core
{
    public class DXWindow : System.Windows.Window { }

    public class SimpleButton : Button { }

    public static class ApplicationThemeHelper
    {
        // No themes here: the WPF default look is used.
        public static void UpdateApplicationThemeName() { }
    }

    public class DXTabItem : TabItem { }

    /// <summary>
    /// Carries no data here, while the DevExpress class reports the old and new selected index and
    /// item.
    /// </summary>
    public class TabControlSelectionChangedEventArgs : EventArgs { }

    public delegate void TabControlSelectionChangedEventHandler(object sender, TabControlSelectionChangedEventArgs e);

    public class DXTabControl : TabControl
    {
        // Raised for this control's own tab change only, not for selectors inside the tabs.
        public new event TabControlSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new TabControlSelectionChangedEventArgs());
        }
    }
}

namespace DevExpress.Xpf.LayoutControl
{
    public class GroupBox : System.Windows.Controls.GroupBox { }
}
