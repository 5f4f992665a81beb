/*
 * Loads and stores a customer licence (registration key, activation key, customer name, hardware
 * id) through the application settings, with an XML file under the common application data folder
 * as a fallback. GetCustomerLicence reads the settings first. When the registration key there is
 * blank and the XML file exists, it deserializes the file and copies the result into the settings
 * through SaveProperties, without rewriting the file. SaveProperties assigns the four settings
 * values and, only when asked, also serializes the licence to the XML file. Failures reading or
 * writing the file are logged as warnings and not rethrown.
 */
using log4net;
using System;
using System.IO;
using System.Xml.Serialization;

namespace DalnoRia
{
    public class CustomerLicenceHelper
    {
        // log4net logger: Handle to log4net (if configured in the assembly hosting the library)
        protected static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // app.config XML file: configure a fixed path where to store licence settings; use ProgramData folder
        private static readonly string LICENCE_APP_XML = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SeldaVioCAM",
            "licence.xml"
            );

        // Check if a licence was stored on this machine
        public static bool LicenceFileExists()
        {
            // File.Exists returns false rather than throwing when the path cannot be checked, such
            // as when access is denied, so migration is then skipped.
            return File.Exists(LICENCE_APP_XML);
        }

        /**
        * <summary>Read customer licence information from application settings</summary>
        * <returns>CustomerLicence</returns>
        */
        public static DaldaLia.CustomerLicence GetCustomerLicence()
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");
            DaldaLia.CustomerLicence customerLicence = new DaldaLia.CustomerLicence(
                Properties.Settings.Default.LicenseKey,
                Properties.Settings.Default.ActivationKey,
                Properties.Settings.Default.LicenceCustomerName,
                Properties.Settings.Default.LicenceHardwareId
            );

            // migrate settings from XML
            if (String.IsNullOrWhiteSpace(customerLicence.RegistrationKey) && LicenceFileExists())
            {
                // Migration runs only when the settings hold no usable registration key: null,
                // empty or whitespace only.
                log.Info(DaldaLia.Helper.GetCurrentMethod() + " read from XML");
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(DaldaLia.CustomerLicence));
                    using (FileStream fileStream = new FileStream(LICENCE_APP_XML, FileMode.Open, FileAccess.Read))
                    {
                        // The assignment happens only after Deserialize succeeds, so on a read or
                        // parse failure the caller still gets the object built from settings.
                        customerLicence = (DaldaLia.CustomerLicence)xmlSerializer.Deserialize(fileStream);
                    }
                    // False keeps the file just read from being written back; only the settings
                    // take the migrated values.
                    SaveProperties(customerLicence, false);
                }
                catch (Exception e)
                {
                    log.Warn(DaldaLia.Helper.GetCurrentMethod() + " Error reading licence details from XML", e);
                }
            }
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
            return customerLicence;
        }

        /**
          * <summary>Save customer licence information to application settings</summary>
          * <param name="customerLicence">CustomerLicence</param>
          * <param name="saveToXML">bool</param>
          */
        public static void SaveProperties(DaldaLia.CustomerLicence customerLicence, bool saveToXML)
        {
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " start");
            // With a null licence, the null-conditional accesses set all four settings to null.
            Properties.Settings.Default.LicenseKey = customerLicence?.RegistrationKey;
            Properties.Settings.Default.ActivationKey = customerLicence?.ActivationKey;
            Properties.Settings.Default.LicenceCustomerName = customerLicence?.CustomerName;
            Properties.Settings.Default.LicenceHardwareId = customerLicence?.HardwareId;

            if (saveToXML)
            {
                log.Info(DaldaLia.Helper.GetCurrentMethod() + " Save licence properties in XML");
                try
                {
                    // The same serializer type is used for reading, so a file written here can be
                    // migrated later by GetCustomerLicence.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(DaldaLia.CustomerLicence));
                    // Overwrites any existing file. A missing SeldaVioCAM folder throws, and the
                    // catch below logs it.
                    using (var writer = new StreamWriter(LICENCE_APP_XML, false))
                    {
                        xmlSerializer.Serialize(writer, customerLicence);
                    }
                }
                catch (Exception e)
                {
                    log.Warn(DaldaLia.Helper.GetCurrentMethod() + " Error writing customer licence details to system", e);
                }
            }
            log.Debug(DaldaLia.Helper.GetCurrentMethod() + " done");
        }
    }
}
