/*
 * Code-behind for a WPF progress item control, which builds its layout from the XAML definition in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for ProgressItem.xaml
    /// </summary>
    public partial class ProgressItem : UserControl
    {
        public ProgressItem()
        {
            InitializeComponent();
        }

        private void _cancelButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
