/*
 * WPF user control defined by its XAML; the constructor only builds that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for AssociateUserControl.xaml
    /// </summary>
    public partial class AssociateUserControl : UserControl
    {
        public AssociateUserControl()
        {
            InitializeComponent();
        }
    }
}
