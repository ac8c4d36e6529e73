/*
 * WPF user control with no code-behind logic beyond loading its XAML.
 */
using SecureEdgeShared;

namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for AlreadyAssociatedLogInUserControl.xaml
    /// </summary>
    public partial class AlreadyAssociatedLogInUserControl : System.Windows.Controls.UserControl
    {
        public AlreadyAssociatedLogInUserControl()
        {
            // Named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
