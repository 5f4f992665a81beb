/*
 * Backs the licence page: it shows assembly metadata, lets the user register a key or start a
 * trial, checks for a newer release and opens a support email with log files attached. Licence
 * state lives in the controller's ProductLicence, which Initialize copies into a field; the
 * licence properties read through that field and return false or null until it is set. Commands
 * are created on first read and cached, so a ?.RaiseCanExecuteChanged call does nothing for a
 * command not yet read. A successful registration stores the new licence in the shared session and
 * sends the controller to its initial page; a failed one shows a dialog on the RootDialog host and
 * refreshes the status bindings.
 */
using DaldaLia.Domain;
using JalleLix.Domain;
using JalleLix.Properties;
using log4net;
using MaterialDesignThemes.Wpf;
using MVVMC;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;

namespace JalleLix.Pages.SeldaVioCAM
{
    public class LicenceViewModel : MVVMCViewModel<SeldaVioCAMController>
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Assembly holding this view model; AssemblyCompany and AssemblyTitle read from it, while
        /// the other metadata getters call GetExecutingAssembly directly, which from code in this
        /// class returns the same assembly.
        /// </summary>
        protected Assembly Assembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// Each metadata getter reads the first attribute of its type and returns an empty string
        /// when none is present; the setter ignores any assigned value.
        /// </summary>
        public string AssemblyCompany
        {
            get
            {
                object[] array = Assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), inherit: false);
                if (array.Length == 0)
                {
                    return "";
                }
                AssemblyCompanyAttribute assemblyCompanyAttribute = array[0] as AssemblyCompanyAttribute;
                return assemblyCompanyAttribute?.Company;
            }
            set
            {
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                object[] array = executingAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), inherit: false);
                if (array.Length == 0)
                {
                    return "";
                }
                AssemblyCopyrightAttribute assemblyCopyrightAttribute = array[0] as AssemblyCopyrightAttribute;
                return assemblyCopyrightAttribute?.Copyright;
            }
            set
            {
            }
        }

        public string AssemblyDescription
        {
            get
            {
                object[] array = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), inherit: false);
                if (array.Length == 0)
                {
                    return "";
                }
                AssemblyDescriptionAttribute assemblyDescriptionAttribute = array[0] as AssemblyDescriptionAttribute;
                return assemblyDescriptionAttribute?.Description;
            }
            set
            {
            }
        }

        public string AssemblyProduct
        {
            get
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                object[] array = executingAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), inherit: false);
                if (array.Length == 0)
                {
                    return "";
                }
                AssemblyProductAttribute assemblyProductAttribute = array[0] as AssemblyProductAttribute;
                return assemblyProductAttribute?.Product;
            }
            set
            {
            }
        }

        public string AssemblyTitle
        {
            get
            {
                object[] array = Assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), inherit: false);
                if (array.Length != 0)
                {
                    AssemblyTitleAttribute assemblyTitleAttribute = array[0] as AssemblyTitleAttribute;
                    if (assemblyTitleAttribute != null)
                    {
                        return assemblyTitleAttribute.Title;
                    }
                }
                return Path.GetFileNameWithoutExtension(Assembly.CodeBase);
            }
            set
            {
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetName().Version.ToString();
            }
            set
            {
            }
        }




        private string _downloadVersionURL = string.Empty;
        public string DownloadVersionURL
        {
            get
            {
                return _downloadVersionURL;
            }
            set
            {
                _downloadVersionURL = value;
                OnPropertyChanged();
                // Re-evaluates DownloadVersionURLCommand, which is enabled only while this URL is
                // non-empty.
                _downloadVersionURLCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// ComposeSupportEmail reads this to decide whether log files are attached; it raises no
        /// change notification.
        /// </summary>
        public bool EmailSupportIncludeLogFiles { get; set; } = true;
        
        #region Product Licence Bindable Properties


        // Ref to ProductLicence from Controller, used to access Product Licence methods
        private DaldaLia.ProductLicence ProductLicence;

        // Bindable EXE version status text
        private string _versionText;

        /// <summary>
        /// Prefilled from the session licence when one exists, null otherwise;
        /// RegisterProductCommandAsync passes it with the key to build the new licence.
        /// </summary>
        public string LicenceCustomerName { get; set; } = Session.Instance.CustomerLicence?.CustomerName;

        public string LicencePurchaseURL { get; } = Properties.Settings.Default.LicencePurchaseURL;

        /// <summary>
        /// These computed properties raise no notification of their own;
        /// RegisterProductCommandAsync raises LicenceStatusText and IsProductRegistered by name
        /// after a failed attempt.
        /// </summary>
        public bool IsProductRegistered => ProductLicence?.IsProductRegistered ?? false;
        public bool IsProductTrialAvailable => ProductLicence?.IsProductTrialAvailable ?? false;
        public bool IsRegistrationAvailable => ProductLicence?.IsRegistrationAvailable ?? false;

        public string LicenceStatusText => ProductLicence?.LicenceStatusText;
        public string RegistrationKey { get; set; } = Session.Instance.CustomerLicence?.RegistrationKey;
        public string TrialStatusText => ProductLicence?.TrialStatusText;

        public string VersionText { get => _versionText; private set { _versionText = value; OnPropertyChanged(); } }

        /// <summary>
        /// Must run before registration is attempted, because RegisterProductCommandAsync calls
        /// ProductLicence without a null check.
        /// </summary>
        public override void Initialize()
        {
            ProductLicence = GetExactController().PRODUCT_LICENCE;
        }

        #endregion

        private AsyncCommand _checkVersionCommand;
        /// <summary>
        /// Disabled while a check runs, since the IsCheckingVersion setter re-raises
        /// CanExecuteChanged; this keeps checks from overlapping.
        /// </summary>
        public AsyncCommand CheckVersionCommand => _checkVersionCommand ?? (_checkVersionCommand = new AsyncCommand(async () => await CheckVersionCommandAsync(), () => !IsCheckingVersion));

        private bool _isCheckingVersion;
        private bool IsCheckingVersion { get => _isCheckingVersion; set { _isCheckingVersion = value; _checkVersionCommand?.RaiseCanExecuteChanged(); } }


        private AsyncCommand _composeSupportEmailCommand;
        public AsyncCommand ComposeSupportEmailCommand => _composeSupportEmailCommand ?? (_composeSupportEmailCommand = new AsyncCommand(async () => await ComposeSupportEmailCommandAsync(), () => true));

        private DelegateCommand _downloadVersionURLCommand;
        public ICommand DownloadVersionURLCommand => _downloadVersionURLCommand ?? (_downloadVersionURLCommand = new DelegateCommand(() => { Process.Start(DownloadVersionURL); }, () => !string.IsNullOrEmpty(DownloadVersionURL)));

        private DelegateCommand _exitCommand;
        /// <summary>
        /// Closes the main window and is enabled only while the product is unregistered;
        /// RegisterProductCommandAsync re-queries it after a failed registration.
        /// </summary>
        public ICommand ExitCommand => _exitCommand ?? (_exitCommand = new DelegateCommand(() => { App.Current.MainWindow.Close(); }, () => !IsProductRegistered));

        private ICommand _licencePurchaseURLCommand;
        public ICommand LicencePurchaseURLCommand => _licencePurchaseURLCommand ?? (_licencePurchaseURLCommand = new DelegateCommand(() => { Process.Start(LicencePurchaseURL); }, () => !string.IsNullOrEmpty(LicencePurchaseURL)));

        private AsyncCommand _registerProductCommand;
        public AsyncCommand RegisterProductCommand => _registerProductCommand ?? (_registerProductCommand = new AsyncCommand(async () => await RegisterProductCommandAsync(), () => IsRegistrationAvailable));

        private AsyncCommand _useTrialVersionCommand;
        /// <summary>
        /// Enabled only while a trial is available (NotActive). Nothing here refreshes this CanExecute.
        /// </summary>
        public AsyncCommand UseTrialVersionCommand => _useTrialVersionCommand ?? (_useTrialVersionCommand = new AsyncCommand(async () => await UseTrialVersionCommandAsync(), () => ProductLicence?.ProductTrialStatus == DaldaLia.ProductLicence.TrialStatus.NotActive));

        /// <summary>
        /// Clearing the previous link first disables the download command while the result is
        /// pending; the finally re-enables the check even if the lookup throws, and such an
        /// exception then propagates to the caller.
        /// </summary>
        private async System.Threading.Tasks.Task CheckVersionCommandAsync()
        {
            IsCheckingVersion = true;
            VersionText = "Checking...";
            DownloadVersionURL = string.Empty;

            Action dowloadAction = null;

            try
            {
                var versionInfo = await DaldaLia.SeldaVioCAM.GetLatestApplicationVersionAsync();

                // A null result, which the message reports as a likely connection problem, leaves
                // no download action and no URL.
                if (versionInfo == null)
                {
                    VersionText = "Unable to determine latest version, please ensure that you have internet connection";
                }
                else if (versionInfo.Version.Equals(DaldaLia.SeldaVioCAM.SOFTWARE_CURRENT_VERSION.ToString()))
                {
                    VersionText = "You are using the latest version";
                }
                else
                {
                    VersionText = "New version available: " + versionInfo.Version + " (" + versionInfo.Date + ")";
                    DownloadVersionURL = versionInfo.Url;
                    dowloadAction = () => { Process.Start(versionInfo.Url); };
                }

                // The result also goes to the main window's element named MainSnackbar when it is
                // found and is a Snackbar; otherwise only VersionText shows it.
                if (App.Current.MainWindow.FindName("MainSnackbar") is Snackbar snackbar)
                {
                    if (dowloadAction == null)
                    {
                        snackbar.MessageQueue.Enqueue(VersionText);
                    }
                    else
                    {
                        // With a download action the snackbar entry gets a DOWNLOAD button that
                        // opens the release URL.
                        snackbar.MessageQueue.Enqueue(VersionText, "DOWNLOAD", dowloadAction);
                    }
                }
            }
            finally
            {
                IsCheckingVersion = false;
            }
        }

        /// <summary>
        /// Builds a mail with up to 20 log files and the support address, then opens the mail
        /// client's compose popup on another task. An exception before that, such as a missing log
        /// folder, is caught and logged as a warning and the method returns normally.
        /// </summary>
        private void ComposeSupportEmail()
        {
            try
            {
                var mail = new DaldaLia.MAPI();

                if (EmailSupportIncludeLogFiles)
                {
                    // "*.log*" also matches rolled files such as "app.log.1", looking only in the
                    // top level of the SeldaVioCAM folder under common application data.
                    string[] fileList = Directory.GetFiles($"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}{Path.DirectorySeparatorChar}SeldaVioCAM", "*.log*", SearchOption.TopDirectoryOnly);
                    log.Info($"{DaldaLia.Helper.GetCurrentMethod()} attachments: {fileList.Length}");
                    // Attaches at most the first 20 files in the order GetFiles returns them: with
                    // 25 matches the log line above reports 25 but only 20 are attached;
                    // File.Exists skips a file removed after the listing.
                    for (var i = 0; (i < fileList.Length && i < 20); i++)
                    {
                        if (File.Exists(fileList[i]))
                        {
                            mail.AddAttachment(fileList[i]);
                        }
                    }
                }

                mail.AddRecipientTo(Settings.Default.EmailSupport);

                // The popup runs on its own task that is not awaited, so done is logged and the
                // method returns while the popup may still be open.
                var task = System.Threading.Tasks.Task.Run(() => mail.SendMailPopup($"Client log files (SeldaVioCAM) {AssemblyVersion}", string.Empty));

                log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
            }
            catch (Exception exc)
            {
                log.Warn(DaldaLia.Helper.GetCurrentMethod() + " Cannot send email " + exc.Message);
            }
        }

        private async System.Threading.Tasks.Task ComposeSupportEmailCommandAsync()
        {
            // Runs the mail setup on a pool thread, so the file listing and mail calls do not
            // block the page.
            await System.Threading.Tasks.Task.Run(() => ComposeSupportEmail());
        }

        private async System.Threading.Tasks.Task RegisterProductCommandAsync()
        {
            // A blank or whitespace key stops here without contacting ProductLicence.
            if (string.IsNullOrWhiteSpace(RegistrationKey))
            {
                // Registration value blank, display error
                await DialogHost.Show(new DialogConfirm() { Message = "Empty activation value", ShowCancel = false }, "RootDialog");
                return;
            }

            var message = string.Empty;
            
            DaldaLia.CustomerLicence customerLicence = new DaldaLia.CustomerLicence(RegistrationKey, LicenceCustomerName);
            
            // The status only picks the message; success is judged by customerLicence.IsActive
            // below. Active leaves the message empty.
            switch (ProductLicence.RegisterLicence(customerLicence))
            {
                case DaldaLia.ProductLicence.Status.NoConnection:
                    message = "Could not connect to licence server, please check internet connection";
                    break;

                case DaldaLia.ProductLicence.Status.Invalid:
                    message = "Invalid activation code";
                    break;

                case DaldaLia.ProductLicence.Status.Expired:
                    message = "Registration has expired";
                    break;

                // ClockManipulation and any unlisted status share the generic message.
                case DaldaLia.ProductLicence.Status.ClockManipulation:
                default:
                    message = "Unable to register activation code";
                    break;

                case DaldaLia.ProductLicence.Status.Active:
                    break;
            }


            // On success the new licence replaces the session's licence and the controller
            // navigates to its initial page.
            if (customerLicence.IsActive)
            {
                Session.Instance.CustomerLicence = customerLicence;

                GetExactController().NavigateToInitial();
            }
            else
            {
                // If RegisterLicence returns Active but the licence is not active, the message is
                // still empty and the dialog shows no text.
                await DialogHost.Show(new DialogConfirm() { Message = message, ShowCancel = false }, "RootDialog");

                // Status text and registration state are computed from ProductLicence, so their
                // bindings refresh only when raised by name here; ExitCommand depends on
                // IsProductRegistered and is re-queried too.
                OnPropertyChanged(nameof(LicenceStatusText));
                OnPropertyChanged(nameof(IsProductRegistered));

                _exitCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A null ProductLicence, as before Initialize, is handled like a refused trial and shows
        /// the dialog.
        /// </summary>
        private async System.Threading.Tasks.Task UseTrialVersionCommandAsync()
        {
            if (ProductLicence != null && ProductLicence.UseTrial())
            {
                GetExactController().NavigateToInitial();
            }
            else
            {
                await DialogHost.Show(new DialogConfirm() { Message = "Cannot use trial version of this device", ShowCancel = false }, "RootDialog");
            }
        }
    }
}
