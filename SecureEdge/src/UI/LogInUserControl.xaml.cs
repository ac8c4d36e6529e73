/*
 * WPF user control whose constructor only loads its XAML, so any content or bindings are declared
 * there.
 */
using SecureEdgeShared.Logging;
using IdentityModel.OidcClient;
using System.Web;
using System.Windows;

namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for LogInUserControl.xaml
    /// </summary>
    public partial class LogInUserControl : System.Windows.Controls.UserControl
    {
        public LogInUserControl()
        {
            InitializeComponent();
        }
    }
}
