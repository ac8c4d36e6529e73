namespace SecureEdge.UI
{
    /// <summary>
    /// Interaction logic for PendingApprovalUserControl.xaml
    /// </summary>
    public partial class PendingApprovalUserControl : System.Windows.Controls.UserControl
    {
        public PendingApprovalUserControl()
        {
            InitializeComponent();
        }
    }
}
