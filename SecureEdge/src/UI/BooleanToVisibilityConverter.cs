/*
 * Maps true to Visible and anything else to Collapsed; back, only Visible gives true.
 */
using System.Windows;

namespace SecureEdge.UI
{
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        public BooleanToVisibilityConverter() :
            base(Visibility.Visible, Visibility.Collapsed)
        {
        }
    }
}
