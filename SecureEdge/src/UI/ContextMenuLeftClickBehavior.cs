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
            AssociatedObject.Loaded += OnWindowLoaded;
            AssociatedObject.Unloaded += OnWindowUnloaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs args)
        {
            AssociatedObject.Click += OnMouseLeftButtonUp;
        }

        private void OnWindowUnloaded(object sender, RoutedEventArgs args)
        {
            AssociatedObject.Click -= OnMouseLeftButtonUp;
        }

        private static void OnMouseLeftButtonUp(object sender, RoutedEventArgs args)
        {
            if (sender is ButtonBase button)
                if (button is { ContextMenu: { } })
                    if (button.ContextMenu?.IsOpen == false && button.IsEnabled)
                    {
                        if (button.ContextMenu?.DataContext == null)
                            button.ContextMenu?.SetBinding(FrameworkElement.DataContextProperty,
                                new Binding { Source = button.DataContext });

                        button.ContextMenu.IsOpen = true;
                    }
        }
    }
}
