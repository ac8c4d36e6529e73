/*
 * Stand-in for the Hardcodet.NotifyIcon.Wpf package, which the registry does not serve: a
 * TaskbarIcon with the members that the tray app and its XAML use. It puts one icon in the
 * Windows notification area through Shell_NotifyIcon, runs LeftClickCommand on a left click,
 * opens ContextMenu on a right click and shows balloon tips.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private const int CallbackMessage = 0x0400 + 1;
        private const int WmLeftButtonUp = 0x0202;
        private const int WmRightButtonUp = 0x0205;
        private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
        private const uint NifMessage = 1, NifIcon = 2, NifTip = 4, NifInfo = 0x10;
        private const uint NiifUser = 4;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(nameof(IconSource),
            typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).OnIconSourceChanged()));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(nameof(ToolTipText),
            typeof(string), typeof(TaskbarIcon), new PropertyMetadata(string.Empty, (d, e) => ((TaskbarIcon)d).Update(NifTip)));

        public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register(nameof(LeftClickCommand),
            typeof(ICommand), typeof(TaskbarIcon));

        private HwndSource messageSink;
        private bool isCreated;

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        public ICommand LeftClickCommand
        {
            get => (ICommand)GetValue(LeftClickCommandProperty);
            set => SetValue(LeftClickCommandProperty, value);
        }

        /// <summary>
        /// Icon has a private setter here and changes only when IconSource changes, unlike the
        /// package's TaskbarIcon, whose Icon property can also be set directly.
        /// </summary>
        public Icon Icon { get; private set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowBalloon(title, message, (uint)symbol, IntPtr.Zero);
        }

        public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon = false)
        {
            ShowBalloon(title, message, NiifUser | (largeIcon ? 0x20u : 0u), customIcon?.Handle ?? IntPtr.Zero);
        }

        public void Dispose()
        {
            if (isCreated)
            {
                var data = NewData(0);
                Shell_NotifyIcon(NimDelete, ref data);
                isCreated = false;
            }
            messageSink?.Dispose();
            messageSink = null;
        }

        private void OnIconSourceChanged()
        {
            Icon = null;
            if (IconSource is BitmapImage bitmap && bitmap.UriSource != null)
            {
                using (var stream = Application.GetResourceStream(bitmap.UriSource).Stream)
                {
                    Icon = new Icon(stream);
                }
            }
            Update(NifIcon);
        }

        private void ShowBalloon(string title, string message, uint flags, IntPtr balloonIcon)
        {
            var data = NewData(NifInfo);
            data.szInfoTitle = title;
            data.szInfo = message;
            data.dwInfoFlags = flags;
            data.hBalloonIcon = balloonIcon;
            Shell_NotifyIcon(NimModify, ref data);
        }

        private void Update(uint flags)
        {
            if (messageSink == null)
            {
                messageSink = new HwndSource(new HwndSourceParameters("TaskbarIcon") { Width = 0, Height = 0, WindowStyle = 0 });
                messageSink.AddHook(OnMessage);
            }
            var data = NewData(flags | NifMessage | NifIcon | NifTip);
            isCreated = Shell_NotifyIcon(isCreated ? NimModify : NimAdd, ref data) || isCreated;
        }

        private NotifyIconData NewData(uint flags)
        {
            return new NotifyIconData
            {
                cbSize = Marshal.SizeOf<NotifyIconData>(),
                hWnd = messageSink?.Handle ?? IntPtr.Zero,
                uFlags = flags,
                uCallbackMessage = CallbackMessage,
                hIcon = Icon?.Handle ?? IntPtr.Zero,
                szTip = ToolTipText ?? string.Empty,
            };
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == CallbackMessage)
            {
                int mouseMessage = lParam.ToInt32() & 0xFFFF;
                // A left button-up runs LeftClickCommand at once with a null parameter. The
                // package's TaskbarIcon first waits out the double-click time unless
                // NoLeftClickDelay is set, and it passes LeftClickCommandParameter.
                if (mouseMessage == WmLeftButtonUp && LeftClickCommand?.CanExecute(null) == true)
                {
                    LeftClickCommand.Execute(null);
                }
                else if (mouseMessage == WmRightButtonUp && ContextMenu != null)
                {
                    ContextMenu.DataContext ??= DataContext;
                    ContextMenu.IsOpen = true;
                }
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
