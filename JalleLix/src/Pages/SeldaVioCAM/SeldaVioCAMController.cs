/*
 * Chooses the first page of the licensing flow and performs page navigations, logging start and
 * done around each. The public PRODUCT_LICENCE instance is created with the controller and read by
 * the licence view model in its Initialize, so both work on the same licence state.
 */
using MVVMC;
using System.Reflection;

namespace JalleLix.Pages.SeldaVioCAM
{
    public class SeldaVioCAMController : Controller
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Product Licencing
        public DaldaLia.ProductLicence PRODUCT_LICENCE = new DaldaLia.ProductLicence();


        /// <summary>
        /// Registration is checked each time Initial runs, so a product registered in the meantime
        /// goes to Capture instead of Licence.
        /// </summary>
        public override void Initial()
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");

            // Check product licencing
            if (PRODUCT_LICENCE.IsProductRegistered)
            {
                // Product registered, load captures
                Capture();
            }
            else
            {
                // Load Licence Page
                Licence();
            }

            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
        }

        public void Licence()
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");

            // Display licence page
            ExecuteNavigation("Licence");

            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
        }

        /// <summary>
        /// Flag values combine by OR, so LabelFormatting | GPS is 5; None is 0, the default when
        /// Settings gets no argument.
        /// </summary>
        [System.Flags]
        public enum SettingsPage
        {
            None = 0,
            LabelFormatting = 1 << 0,
            CapturedImage = 1 << 1,
            GPS = 1 << 2,
            Application = 1 << 3,
        }

        /// <summary>
        /// Passes the flags value, not a page name, to ExecuteNavigation, unlike Licence and
        /// Capture.
        /// </summary>
        public void Settings(SettingsPage pages = SettingsPage.None)
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");

            // Display settings page
            ExecuteNavigation(pages);

            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
        }

        void Capture()
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");

            // Capture Page
            ExecuteNavigation("Capture");

            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
        }
    }
}
