/*
 * Code-behind for the alert window: it hands its view model to BaseWindow, which wires hide and
 * drag requests and sets DataContext, then loads the XAML.
 */
using SecureEdge.Service;
using SecureEdge.ViewModel;

namespace SecureEdge.UI
{
    public partial class AlertWindow : BaseWindow
    {
        public AlertWindow(AlertWindowViewModel alertWindowViewModel) : base(alertWindowViewModel)
        {
            InitializeComponent();
        }
    }
}
