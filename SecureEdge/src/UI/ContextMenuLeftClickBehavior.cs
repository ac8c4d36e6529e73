/*
 * Behavior that opens a button's context menu on left click. It subscribes to Click only while the
 * button is loaded, and removes the handler on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Xaml.Behaviors;

namespace SecureEdge.UI
{
    internal class ContextMenuLeftClickBehavior : Behavior<ButtonBase>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += OnLoaded;
            AssociatedObject.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            AssociatedObject.Click += OnClick;
        }

        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            AssociatedObject.Click -= OnClick;
        }

        private static void OnClick(object sender, RoutedEventArgs args)
        {
            // Opens only when a menu exists, is closed and the button is enabled; clicking while
            // it is open does nothing.
            if (sender is ButtonBase button)
                if (button is { ContextMenu: { } })
                    if (button.ContextMenu?.IsOpen == false && button.IsEnabled)
                    {
                        // A menu without its own DataContext is bound to the button's, so menu
                        // item bindings resolve against the button's view model.
                        if (button.ContextMenu?.DataContext == null)
                            button.ContextMenu?.SetBinding(FrameworkElement.DataContextProperty,
                                new Binding { Source = button.DataContext });

                        button.ContextMenu.IsOpen = true;
                    }
        }
    }
}
