/*
 * WPF user control whose code-behind holds no state or event handlers; everything it shows comes
 * from its XAML.
 */
using SecureEdgeShared;
using SecureEdgeShared.Logging;
using IdentityModel.OidcClient;
using System.Windows;

namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for ApprovedUserControl.xaml
    /// </summary>
    public partial class ApprovedUserControl : System.Windows.Controls.UserControl
    {
        public ApprovedUserControl()
        {
            InitializeComponent();
        }
    }
}
