/*
 * Code-behind for the setup window: it passes its view model to BaseWindow, which sets it as
 * DataContext and wires hide and drag requests, then loads the XAML.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows;
using SecureEdge.Service;
using SecureEdge.ViewModel;

namespace SecureEdge.UI
{
    public partial class SetupWindow : BaseWindow
    {
        public SetupWindow(SetupWindowViewModel setupWindowViewModel) : base(setupWindowViewModel)
        {
            InitializeComponent();
        }
    }
}
