/*
 * Works out whether the product may run, from a registered licence key or a time-limited trial,
 * and keeps markers for both under one current-user registry key. The constructor first sets the
 * licence status and then reads the trial status. The licence status comes from a short-lived
 * "active" marker in the registry if one is present. Otherwise it comes from the session's
 * customer licence, which is either validated offline against its stored activation data or sent
 * to the activation server by RegisterLicence. Each status path ends in SetRegistrationLicence,
 * which rewrites or deletes the marker. Trial and marker values pack two dates into one 32-bit
 * number using the helpers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DaldaLia.Domain;
using log4net;
using Microsoft.Win32;
using SoftActivate.Licensing;

namespace DaldaLia
{
    public class ProductLicence
    {
        private const string ACTIVATION_SERVER = "http://activate.licensing.example";
        private const string KEY_NAME_REGISTRATION_DATE = "{C9AF0E51-0E6B-4B74-B273-E5577AC5E19D}";
        private const string KEY_NAME_REGISTRATION_TRIAL = "{40072AD3-DB33-42D2-927F-390BC2031107}";
        private const string LICENCE_DATA_CUSTOMER_NAME = "CustomerName";
        private const int LICENCE_DATA_CUSTOMER_NAME_SIZE = 800;
        private const string LICENCE_DATA_PRODUCT = "ProductID";
        private const int LICENCE_DATA_PRODUCT_SIZE = 16;
        private const int LICENCE_PRODUCT_KEY = 1;
        private const string LICENCE_PUBLIC_KEY = "LICENCE_PUBLIC_KEY_PLACEHOLDER";
        private const int REG_VALUE_YEAR_SUBTRACT = 2000;
        private const string SUBKEY_REGISTRATION_LICENCES = @"SOFTWARE\Licenses";
        private const string TEMP_KEY = "TEMP_KEY_PLACEHOLDER";
        private const int TRIAL_DAYS = 15;
        private const int TRIAL_UNUSED = 7007007;
        protected static readonly ILog log = LogManager.GetLogger(typeof(ProductLicence));
        private static readonly RegistryKey BASE_REGISTRATION_KEY = Registry.CurrentUser;
        /// <summary>
        /// Captured once, when the type is first used, so every instance and every date check in
        /// the process compares against the same UTC instant rather than the time of each call.
        /// </summary>
        private static readonly DateTime DATE_TIME_NOW = DateTime.UtcNow;

        /// <summary>
        /// Licence outcomes; Active and ActiveCorporate are the only values that IsLicenceActive
        /// treats as registered.
        /// </summary>
        public enum Status
        {
            Active,
            ActiveCorporate,
            NotPresent,
            Expired,
            Invalid,
            ClockManipulation,
            ClientException,
            NoConnection,
            Unknown
        }

        /// <summary>
        /// Trial outcomes; NotActive means the trial value holds the unused sentinel, and Invalid
        /// is the default whenever the stored value is missing, unreadable or dated after the
        /// current time.
        /// </summary>
        public enum TrialStatus
        {
            InUse, NotActive, Expired, Invalid
        }

        /// <summary>
        /// Construct license and status
        /// </summary>
        public ProductLicence()
        {
            log.Info("Set product licence");
            // The licence status is set before the trial is read; both only read shared state, and
            // IsProductRegistered combines them afterwards.
            SetStatus();
            SetProductTrialStatus();
            log.Info($"Product licence status {ProductLicenceStatus}");
        }

        /// <summary>
        /// Licence registered
        /// </summary>
        public bool IsLicenceActive => Status.Active == ProductLicenceStatus || Status.ActiveCorporate == ProductLicenceStatus;

        /// <summary>
        ///     Product licence or trial available
        /// </summary>
        public bool IsProductRegistered => IsLicenceActive || TrialStatus.InUse == ProductTrialStatus;

        /// <summary>
        ///     Product trial available
        /// </summary>
        public bool IsProductTrialAvailable => TrialStatus.InUse == ProductTrialStatus || TrialStatus.NotActive == ProductTrialStatus;

        /// <summary>
        ///     Registration available
        /// </summary>
        public bool IsRegistrationAvailable => Status.Expired != ProductLicenceStatus && Status.ClockManipulation != ProductLicenceStatus;

        /// <summary>
        /// NotPresent, NoConnection and Unknown fall through to the default text, so only Invalid,
        /// ClockManipulation and ClientException are reported as an invalid registration.
        /// </summary>
        public string LicenceStatusText
        {
            get
            {
                var value = string.Empty;

                switch (ProductLicenceStatus)
                {
                    case Status.Active:
                        value = "Product registered";
                        break;
                    case Status.ActiveCorporate:
                        value = "Product registered for corporate use";
                        break;
                    case Status.Expired:
                        value = "Registration expired";
                        break;
                    case Status.Invalid:
                    case Status.ClockManipulation:
                    case Status.ClientException:
                        value = "Invalid registration";
                        break;
                    default:
                        value = "Product not registered";
                        break;
                }

                return value;
            }
        }

        /// <summary>
        /// Get product licence state
        /// </summary>
        public Status ProductLicenceStatus { get; private set; }

        /// <summary>
        ///     Product trial days remaining or not active
        /// </summary>
        public int ProductTrialDaysRemaining => TrialExpiry.HasValue ? (int) (TrialExpiry.Value - DATE_TIME_NOW).TotalDays : -1;

        /// <summary>
        ///     Get product trial state
        /// </summary>
        public TrialStatus ProductTrialStatus { get; private set; }

        /// <summary>
        /// Every TrialStatus value has a case, so the empty string is returned only if a new enum
        /// value is added without a matching case.
        /// </summary>
        public string TrialStatusText
        {
            get
            {
                var value = string.Empty;

                switch (ProductTrialStatus)
                {
                    case TrialStatus.InUse:
                        // ProductTrialDaysRemaining truncates toward zero, so 14.5 days left shows
                        // as 14.
                        value = string.Format("Trial activated ({0} days remaining)", ProductTrialDaysRemaining);
                        break;
                    case TrialStatus.Expired:
                        value = "Trial expired";
                        break;
                    case TrialStatus.Invalid:
                        value = "Trial not available";
                        break;
                    case TrialStatus.NotActive:
                        value = "Trial has not been activated";
                        break;
                }

                return value;
            }
        }

        /// <summary>
        ///     Expiry date for product trial
        /// </summary>
        private DateTime? TrialExpiry { get; set; }

        /// <summary>
        /// Registers the licence and sets the product licence status.
        /// </summary>
        /// <param name="customerLicence">The customer licence.</param>
        /// <returns>Status</returns>
        public Status RegisterLicence(CustomerLicence customerLicence)
        {
            log.Info($"{Helper.GetCurrentMethod("RegisterLicence")} start");
            // Check for client licence key
            if (new string(TEMP_KEY.ToCharArray().Reverse().ToArray()).Equals(customerLicence.RegistrationKey, StringComparison.CurrentCultureIgnoreCase))
            {
                log.Info("Using client licence");
                // The client key is copied into ActivationKey, so a later SetStatus call also
                // matches this key by the same reversed comparison and never contacts the server
                // for it.
                customerLicence.ActivationKey = customerLicence.RegistrationKey;
                ProductLicenceStatus = Status.Active;
            }
            else if (IsNetworkAvailable())
            {
                log.Info("Call activation server");
                try
                {
                    KeyTemplate template;
                    KeyValidator validator;
                    // The template is built the same way as in SetStatus, so a key that passes
                    // here also decodes offline later; a customer name, when given, becomes signed
                    // validation data.
                    CreateLicenseKeyTemplate(customerLicence.RegistrationKey, customerLicence.CustomerName, out template, out validator);

                    if (null == template || null == validator || !validator.IsKeyValid())
                    {
                        log.Warn("Cannot register, key failed local validation");
                        ProductLicenceStatus = Status.Invalid;
                    }
                    // Check the application
                    else if (LICENCE_PRODUCT_KEY == validator.QueryIntKeyData(LICENCE_DATA_PRODUCT))
                    {
                        var client = new LicensingClient(ACTIVATION_SERVER, template, customerLicence.RegistrationKey, validator.QueryValidationData(),
                            LICENCE_PRODUCT_KEY, SeldaVioCAM.SOFTWARE_CURRENT_VERSION.ToString());

                        // AcquireLicense is the only call here that contacts ACTIVATION_SERVER, so
                        // a WebException from it is handled by the first catch below.
                        client.AcquireLicense();
                        log.Info("Acquired Licence");
                        if (client.IsLicenseValid())
                        {
                            log.Info("Valid Licence");
                            // The activation key and hardware ID are saved on the customer licence
                            // so that SetStatus can validate offline on later starts without
                            // contacting the server.
                            customerLicence.ActivationKey = client.ActivationKey;
                            // Get the local machine ID
                            customerLicence.HardwareId = client.HardwareId;
                            ProductLicenceStatus = Status.Active;
                        }
                        else
                        {
                            log.Warn("Invalid Licence");
                            ProductLicenceStatus = Status.Invalid;
                        }
                    }
                    else
                    {
                        // error wrong product ID
                        log.Warn("Licence product ID does not match");
                        ProductLicenceStatus = Status.Invalid;
                    }
                }
                catch (WebException webEx)
                {
                    // No response means the server was never reached (DNS, timeout, refused), so
                    // it is reported as NoConnection; any HTTP reply, including an error code,
                    // counts as ClientException.
                    if (null == webEx.Response)
                    {
                        ProductLicenceStatus = Status.NoConnection;
                        log.Error(string.Format("Cannot active licence, WebException Status:{0}, Message:{1}", webEx.Status, webEx.Message));
                    }
                    else
                    {
                        ProductLicenceStatus = Status.ClientException;
                        if (webEx.Response is HttpWebResponse resp)
                        {
                            log.Error(string.Format("Cannot active licence, WebException Status:{0}, Message:{1}, Description:{2}", resp.StatusCode, webEx.Message, resp.StatusDescription));
                        }
                        else
                        {
                            log.Error(string.Format("Cannot active licence, WebException Status:{0}, Message:{1}", webEx.Status, webEx.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, including errors from the key template or validator,
                    // gives Unknown, which IsRegistrationAvailable still allows to be retried.
                    ProductLicenceStatus = Status.Unknown;
                    log.Error("Cannot active licence", ex);
                }
            }
            else
            {
                ProductLicenceStatus = Status.NoConnection;
                log.Info("Network connection not available");
            }

            // Set customer licence status
            customerLicence.IsActive = IsLicenceActive;

            // Set local registry
            SetRegistrationLicence();
            log.Info($"{Helper.GetCurrentMethod("RegisterLicence")} done {ProductLicenceStatus}");

            return ProductLicenceStatus;
        }

        /// <summary>
        /// Sets the product trial status.
        /// </summary>
        public void SetProductTrialStatus()
        {
            log.Debug($"{Helper.GetCurrentMethod("SetProductTrialStatus")} start");
            // Invalid is the starting value, so a missing key, a missing value, an unparsable
            // value or an exception all leave the trial unavailable.
            ProductTrialStatus = TrialStatus.Invalid;

            try
            {
                // -1 means nothing was read; int.TryParse sets this to 0 on failure, and both fail
                // the value > 0 test below.
                var value = -1;
                using (RegistryKey regKey = BASE_REGISTRATION_KEY.OpenSubKey(SUBKEY_REGISTRATION_LICENCES))
                {
                    if (null == regKey)
                    {
                        log.Warn($"{Helper.GetCurrentMethod("SetProductTrialStatus")} cannot locate trial registration key");
                    }
                    else
                    {
                        var objValue = regKey.GetValue(KEY_NAME_REGISTRATION_TRIAL);
                        if (null == objValue)
                        {
                            log.Warn($"{Helper.GetCurrentMethod("SetProductTrialStatus")} cannot locate trial registration trial key");
                        }
                        else
                        {
                            int.TryParse(objValue.ToString(), out value);
                        }
                    }
                }

                if (value > 0)
                {
                    // UseTrial is the only method here that writes this value, and it always
                    // stores two packed dates, so the sentinel is expected to come from outside
                    // this class.
                    if (value == TRIAL_UNUSED)
                    {
                        ProductTrialStatus = TrialStatus.NotActive;
                    }
                    else
                    {
                        // The high 16 bits hold the date the trial was started and the low 16 bits
                        // hold its expiry date, both at midnight; TrialExpiry is set even when the
                        // status ends up Invalid.
                        var firstDate = GetFirstDate(value);
                        TrialExpiry = GetSecondDate(value);
                        // A start date later than the current time means the clock reads earlier
                        // than when the trial began, so the trial is refused.
                        if (DATE_TIME_NOW.CompareTo(firstDate) < 0)
                        {
                            log.Info(string.Format("{0} Current date {1:yyyy-MM-dd} before last run date {2:yyyy-MM-dd}", Helper.GetCurrentMethod("SetProductTrialStatus"),
                                                       DATE_TIME_NOW,
                                                       firstDate));
                            ProductTrialStatus = TrialStatus.Invalid;
                        }
                        // Compare trial end with current date
                        else if (DATE_TIME_NOW.CompareTo(TrialExpiry) > 0)
                        {
                            log.Info(string.Format("{0} Current date {1:yyyy-MM-dd} before expiry date {2:yyyy-MM-dd}", Helper.GetCurrentMethod("SetProductTrialStatus"),
                                                       DATE_TIME_NOW,
                                                       TrialExpiry));
                            ProductTrialStatus = TrialStatus.Expired;
                        }
                        else
                        {
                            ProductTrialStatus = TrialStatus.InUse;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("SetProductTrialStatus() Cannot determine trial licence", ex);
            }

            log.Debug($"{Helper.GetCurrentMethod("SetProductTrialStatus")} done {ProductTrialStatus}");
        }

        /// <summary>
        ///     Returns a <see cref="T:System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="T:System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Trial text is shown only while the trial is in use and the licence is neither Active
            // nor ActiveCorporate; every other case shows the licence text.
            return TrialStatus.InUse != ProductTrialStatus || Status.Active == ProductLicenceStatus || Status.ActiveCorporate == ProductLicenceStatus
                       ? LicenceStatusText
                       : TrialStatusText;
        }

        /// <summary>
        ///     Uses the trial.
        /// </summary>
        /// <returns></returns>
        public bool UseTrial()
        {
            log.Info("UseTrial() start");
            var successful = false;
            try
            {
                // OpenSubKey does not create the key; if the licences key does not exist yet, no
                // value is written here.
                using (RegistryKey regKey = BASE_REGISTRATION_KEY.OpenSubKey(SUBKEY_REGISTRATION_LICENCES, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (null == regKey)
                    {
                        log.Warn("UseTrial() cannot locate or registry key value");
                    }
                    else
                    {
                        // First by for example, today as a Short
                        if (!TrialExpiry.HasValue)
                        {
                            TrialExpiry = DATE_TIME_NOW.AddDays(TRIAL_DAYS);
                        }

                        // Packs today as the start and the expiry as the end; for example
                        // 2024-03-15 (12399) and 2024-03-30 (12414) give 12399 × 65536 + 12414 =
                        // 812593278.
                        regKey.SetValue(KEY_NAME_REGISTRATION_TRIAL, MakeDWord(ToShortDateTime(DATE_TIME_NOW), ToShortDateTime(TrialExpiry.Value)), RegistryValueKind.DWord);
                    }
                }

                // The status and the return value are set once no exception occurred, including
                // when the registry key was missing and nothing was written.
                ProductTrialStatus = TrialStatus.InUse;
                successful = true;
                log.Info($"Activated trial to end {TrialExpiry.GetValueOrDefault():yyyy-MM-dd}");
            }
            catch (Exception ex)
            {
                log.Error($"Cannot activate trial {BASE_REGISTRATION_KEY}", ex);
            }

            log.InfoFormat("UseTrial() done {0}", successful);
            return successful;
        }

        /// <summary>
        /// Create key validator
        /// </summary>
        /// <param name="key"><see cref="string"/></param>
        /// <param name="customerName">Customer name</param>
        /// <param name="template"></param>
        /// <param name="validator"></param>
        private static void CreateLicenseKeyTemplate(string key, string customerName, out KeyTemplate template, out KeyValidator validator)
        {
            template = new KeyTemplate();

            // Set how the generated key is formatted. The key will be encoded in Base32
            template.Encoding = LicenseKeyEncoding.SoftActivate_32_X4;

            // The maximum number of characters per key block is set at 5
            template.CharactersPerGroup = 5;

            // The maximum number of blocks is set at 5
            template.NumberOfGroups = 5;

            // A dash will separate each block of key characters
            template.GroupSeparator = "-";

            // Digital signature size is set at 109 bits
            template.SignatureSize = 109;

            // Apply key public key to template
            template.SetPublicKey(LICENCE_PUBLIC_KEY);

            // Set ProductID as the first key data and make it a 16-bits number
            template.AddDataField(LICENCE_DATA_PRODUCT, LicenseKeyFieldType.SignedIntegerField, LICENCE_DATA_PRODUCT_SIZE, 0);

            // The key will contain only one data field which will be 16-bits wide in size
            template.DataSize = LICENCE_DATA_PRODUCT_SIZE;

            // No end user name, so create the validator and return
            if (string.IsNullOrWhiteSpace(customerName))
            {
                // Use the end user license key template and license key to create a key validator
                validator = new KeyValidator(template, key);
                return;
            }

            // Create text field with 100 characters
            template.AddValidationField(LICENCE_DATA_CUSTOMER_NAME, LicenseKeyFieldType.TextField, LICENCE_DATA_CUSTOMER_NAME_SIZE, 0);

            // The key will also include a validation field of size set in constant
            template.ValidationDataSize = LICENCE_DATA_CUSTOMER_NAME_SIZE;

            // Use the end user license key template and license key to create a key validator
            validator = new KeyValidator(template, key);

            // User's name as validation data
            validator.SetValidationData(LICENCE_DATA_CUSTOMER_NAME, customerName.Trim().ToLower());
        }

        /// <summary>
        /// Returns the date packed into the upper 16 bits of a stored value, which is the trial
        /// start or the day the marker was written.
        /// </summary>
        private static DateTime GetFirstDate(int value)
        {
            return ToDate((ushort) (value >> 16));
        }

        /// <summary>
        /// Returns the date packed into the lower 16 bits, which is the trial expiry or the
        /// marker's end date.
        /// </summary>
        private static DateTime GetSecondDate(int value)
        {
            return ToDate((ushort) (value & ushort.MaxValue));
        }

        /// <summary>
        /// Returns true on the first interface that is up and is not loopback, tunnel or anything
        /// named or described as virtual; with the default minimumSpeed of 0, the speed test passes
        /// for every interface.
        /// </summary>
        private static bool IsNetworkAvailable(long minimumSpeed = 0)
        {
            // A quick system-wide check that skips the interface scan when no connection is
            // reported at all.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return false;

            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    if ((ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        && (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        && (ni.Speed >= minimumSpeed)
                        && (ni.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0)
                        && (ni.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0)
                        && (!ni.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Puts a in the high 16 bits and b in the low 16 bits; for example, a = 1 and b = 2 give
        /// 65538.
        /// </summary>
        private static uint MakeDWord(ushort a, ushort b)
        {
            return (uint) a << 16 | b;
        }

        /// <summary>
        /// Reverses ToShortDateTime: bits 9–15 hold years since 2000, bits 5–8 the month and bits
        /// 0–4 the day; for example 12399 gives 24 + 2000, (12399 &gt;&gt; 5) &amp; 15 = 3 and
        /// 12399 &amp; 31 = 15, which is 2024-03-15.
        /// </summary>
        private static DateTime ToDate(ushort s)
        {
            return new DateTime((s >> 9) + REG_VALUE_YEAR_SUBTRACT, (s >> 5) & 0xF, s & 0x1F);
        }

        /// <summary>
        /// Packs a date into 16 bits: the day in 5 bits, the month in 4 bits and the years since
        /// 2000 in 7 bits, so only years 2000 to 2127 fit.
        /// </summary>
        private static ushort ToShortDateTime(DateTime dateTime)
        {
            uint day = (uint) dateTime.Day;
            uint month = (uint) dateTime.Month;
            // Unsigned arithmetic makes a year before 2000 wrap to a very large number, so such
            // dates are also rejected by the range check below.
            uint year = (uint) dateTime.Year - REG_VALUE_YEAR_SUBTRACT;

            if (year > 0x7F)
            {
                throw new ArgumentOutOfRangeException("Cannot represent the year.");
            }

            // For example, 2024-03-15 gives 15 | (3 << 5) | (24 << 9) = 15 + 96 + 12288 = 12399.
            return (ushort) (0 | day | (month << 5) | (year << 9));
        }

        /// <summary>
        ///     Determines whether the licence is active in the registry.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if the licence is active in the registry; otherwise, <c>false</c>.
        /// </returns>
        private bool IsLicenceActiveInRegistry()
        {
            log.Info("IsLicenceActiveInRegistry() start");
            var successful = false;
            try
            {
                var value = -1;
                using (RegistryKey regKey = BASE_REGISTRATION_KEY.OpenSubKey(SUBKEY_REGISTRATION_LICENCES))
                {
                    if (null == regKey)
                    {
                        log.Warn("IsLicenceActiveInRegistry() cannot locate trial registration key");
                    }
                    else
                    {
                        var objValue = regKey.GetValue(KEY_NAME_REGISTRATION_DATE);
                        if (null == objValue)
                        {
                            log.Debug("IsLicenceActiveInRegistry() cannot locate trial registration trial key");
                        }
                        else
                        {
                            int.TryParse(objValue.ToString(), out value);
                        }
                    }
                }

                if (value > 0)
                {
                    var firstDate = GetFirstDate(value);
                    var secondDate = GetSecondDate(value);
                    log.Info(string.Format("SetProductTrialStatus() Current date: {0:yyyy-MM-dd}, last run date: {1:yyyy-MM-dd}", DATE_TIME_NOW, firstDate));
                    // The marker covers midnight today to midnight tomorrow in UTC, so a marker
                    // written on 2024-03-15 is accepted for the rest of that day and at exactly
                    // 2024-03-16 00:00, and at no other time.
                    successful = DATE_TIME_NOW.CompareTo(firstDate) >= 0 && DATE_TIME_NOW.CompareTo(secondDate) <= 0;
                }
            }
            catch (Exception ex)
            {
                log.Error("IsLicenceActiveInRegistry() Cannot determine trial licence", ex);
            }

            log.InfoFormat("IsLicenceActiveInRegistry() done {0}", successful);
            return successful;
        }

        /// <summary>
        /// Set local registry values to prevent use or 'un-activate' possible licence
        /// </summary>
        private void SetRegistrationLicence()
        {
            log.InfoFormat("SetRegistrationLicence() start ", ProductLicenceStatus);
            try
            {
                // CreateSubKey opens the key or creates it, unlike the read paths, which only open
                // it.
                using (RegistryKey regKey = BASE_REGISTRATION_KEY.CreateSubKey(SUBKEY_REGISTRATION_LICENCES, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (null == regKey)
                    {
                        log.Warn("SetRegistrationLicence() cannot locate or registry key value");
                    }
                    else if (Status.Active == ProductLicenceStatus)
                    {
                        // First by for example, today as a Short, second by tomorrow
                        regKey.SetValue(KEY_NAME_REGISTRATION_DATE, MakeDWord(ToShortDateTime(DATE_TIME_NOW), ToShortDateTime(DATE_TIME_NOW.AddDays(1))), RegistryValueKind.DWord);
                        log.Info("SetRegistrationLicence() value set");
                    }
                    else
                    {
                        // The false argument makes the delete quietly do nothing when there is no
                        // marker.
                        regKey.DeleteValue(KEY_NAME_REGISTRATION_DATE, false);
                        log.Info("SetRegistrationLicence() value deleted");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error($"SetRegistrationLicence() cannot set active licence in registry {BASE_REGISTRATION_KEY}", ex);
            }
            log.Info("SetRegistrationLicence() done");
        }

        /// <summary>
        /// Set product licence status
        /// </summary>
        private void SetStatus()
        {
            log.Debug("start");
            ProductLicenceStatus = Status.NotPresent;
            // An active marker skips the session licence entirely, including key validation and
            // server contact.
            if (IsLicenceActiveInRegistry())
            {
                log.Info("Active licence in registry");
                ProductLicenceStatus = Status.Active;
            }
            else
            {
                // With no session licence or a blank registration key, the status stays
                // NotPresent.
                var customerLicence = Session.Instance.CustomerLicence;
                if (!string.IsNullOrWhiteSpace(customerLicence?.RegistrationKey))
                {
                    if (new string(TEMP_KEY.ToCharArray().Reverse().ToArray())
                        .Equals(customerLicence.RegistrationKey, StringComparison.CurrentCultureIgnoreCase))
                    {
                        log.Info("Client licence key");
                        ProductLicenceStatus = Status.Active;
                    }
                    else if (string.IsNullOrWhiteSpace(customerLicence.ActivationKey))
                    {
                        log.Info("Product not active, use local registration data to register product, customer: " + customerLicence.CustomerName);
                        ProductLicenceStatus = RegisterLicence(customerLicence);
                        log.Info("Product licence status: " + LicenceStatusText);
                    }
                    else
                    {
                        try
                        {
                            KeyTemplate template;
                            KeyValidator validator;
                            // Unlike RegisterLicence, this path does not call IsKeyValid first;
                            // validity is decided by the licensing client below.
                            CreateLicenseKeyTemplate(customerLicence.RegistrationKey, customerLicence.CustomerName, out template, out validator);

                            if (null == template || null == validator)
                            {
                                log.Info("Key failed local validation");
                                ProductLicenceStatus = Status.Invalid;
                            }
                            // Check the application
                            else if (LICENCE_PRODUCT_KEY == validator.QueryIntKeyData(LICENCE_DATA_PRODUCT))
                            {
                                // If there's no HardwareID saved, generate one now on the current machine and store it
                                if (string.IsNullOrWhiteSpace(customerLicence.HardwareId))
                                {
                                    // The generated ID is stored on the session licence, so later
                                    // checks reuse it instead of generating a new one.
                                    customerLicence.HardwareId = KeyHelper.GetCurrentHardwareId();
                                }

                                // Create the licensing client instance using the template, the user license key and the registered customer name
                                var client = new LicensingClient(template, customerLicence.RegistrationKey, validator.QueryValidationData(),
                                                                 customerLicence.HardwareId, customerLicence.ActivationKey);

                                if (client.IsLicenseValid())
                                {
                                    log.Debug("valid");
                                    ProductLicenceStatus = Status.Active;
                                }
                                else
                                {
                                    // This is the license status property provided by the licensing client
                                    log.Info($"Invalid licence {client.LicenseStatus}");
                                    var status = client.LicenseStatus;
                                    // Only an expired licence is kept apart, which makes
                                    // IsRegistrationAvailable return false; every other client
                                    // status becomes Invalid.
                                    switch (status)
                                    {
                                        case LICENSE_STATUS.Expired:
                                            ProductLicenceStatus = Status.Expired;
                                            break;
                                        default:
                                            ProductLicenceStatus = Status.Invalid;
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                log.Warn("Product ID does not match");
                                ProductLicenceStatus = Status.Invalid;
                            }
                        }
                        catch (Exception ex)
                        {
                            ProductLicenceStatus = Status.ClientException;
                            log.Error("Cannot load licensing client", ex);
                        }
                    }
                }
            }

            // Checked again here because the branches above may leave the session licence null.
            if (null != Session.Instance.CustomerLicence)
            {
                Session.Instance.CustomerLicence.IsActive = IsLicenceActive;
            }

            // Set local registry
            SetRegistrationLicence();
            log.Debug($"done {ProductLicenceStatus}");
        }
    }
}
