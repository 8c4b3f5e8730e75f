/*
 * Code-behind for the data view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace leak_test_project.Views
{
    public partial class DataView : UserControl
    {
        public DataView()
        {
            InitializeComponent();
        }
    }
}
