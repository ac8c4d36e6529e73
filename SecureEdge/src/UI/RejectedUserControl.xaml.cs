/*
 * WPF user control with no behavior in code beyond building its XAML content.
 */
using SecureEdgeShared.Logging;

namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for RejectedUserControl.xaml
    /// </summary>
    public partial class RejectedUserControl : System.Windows.Controls.UserControl
    {
        public RejectedUserControl()
        {
            InitializeComponent();
        }
    }
}
