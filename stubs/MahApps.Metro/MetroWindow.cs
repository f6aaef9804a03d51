// Stand-in for MahApps.Metro (not served by NuGet): a Window that shows its RightWindowCommands in a
// bar at the top right, above its content.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class WindowCommands : ContentControl { }

    public class MetroWindow : Window
    {
        public WindowCommands RightWindowCommands { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            if (RightWindowCommands == null) return;

            object content = Content;
            Content = null;
            var layout = new DockPanel();
            RightWindowCommands.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(RightWindowCommands, Dock.Top);
            layout.Children.Add(RightWindowCommands);
            layout.Children.Add((UIElement)content);
            Content = layout;
        }
    }
}
