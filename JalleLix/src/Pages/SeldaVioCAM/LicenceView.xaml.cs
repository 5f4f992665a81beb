using System.Windows.Controls;

namespace JalleLix.Pages.SeldaVioCAM
{
    /// <summary>
    /// The licence page: registration, trial, version check and support mail. LicenceViewModel is
    /// its DataContext.
    /// </summary>
    public partial class LicenceView : UserControl
    {
        public LicenceView()
        {
            InitializeComponent();
        }
    }
}
