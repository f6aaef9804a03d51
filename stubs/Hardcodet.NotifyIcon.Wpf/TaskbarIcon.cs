// Stand-in for Hardcodet.NotifyIcon.Wpf (not served by NuGet): a tray icon on
// System.Windows.Forms.NotifyIcon with a tooltip, a double-click event and its context menu on a
// right click.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>
        /// The tray icon is always the system application icon because there is no IconSource
        /// property here, unlike Hardcodet's TaskbarIcon, whose icon is set through that property.
        /// </summary>
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application };

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            notifyIcon.MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            notifyIcon.MouseUp += (s, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.Placement = PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
            notifyIcon.Visible = true;
            Dispatcher.ShutdownStarted += (s, e) => Dispose();
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { AddHandler(TrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TrayMouseDoubleClickEvent, value); }
        }

        public string ToolTipText
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value; }
        }

        public void Dispose()
        {
            notifyIcon.Dispose();
        }
    }
}
