using System.Windows;
using SecureEdge.ViewModel;

namespace SecureEdge.UI
{
    /// <summary>
    ///     Base window all top level windows within the app should derive from.  Provides a common surface for show/hide and
    ///     tracking the visible state.
    /// </summary>
    public abstract class BaseWindow : Window, IBaseWindow
    {
        public BaseWindow(BaseWindowViewModel viewModel)
        {
            viewModel.HideRequested += (sender, args) => { Hide(); };
            viewModel.DragRequested += (sender, args) => { DragMove(); };
            DataContext = viewModel;
        }

        bool IBaseWindow.IsVisible => IsVisible;

        event DependencyPropertyChangedEventHandler IBaseWindow.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }

        void IBaseWindow.Show() //ensure base methods only called
        {
            Show();
        }

        void IBaseWindow.Hide() //ensure base methods only called
        {
            Hide();
        }

        bool IBaseWindow.Activate()
        {
            return Activate();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
