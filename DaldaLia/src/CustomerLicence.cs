using System;

namespace DaldaLia
{
    /// <summary>
    /// The licence a customer registered: the keys, the customer's name and the machine it was
    /// activated on. It is kept in the program's settings and, for older installs, in licence.xml,
    /// which XmlSerializer reads and writes through the public properties.
    /// </summary>
    [Serializable]
    public class CustomerLicence
    {
        public CustomerLicence()
        {
        }

        public CustomerLicence(string registrationKey, string customerName)
        {
            RegistrationKey = registrationKey;
            CustomerName = customerName;
        }

        public CustomerLicence(string registrationKey, string activationKey, string customerName, string hardwareId) : this(registrationKey, customerName)
        {
            ActivationKey = activationKey;
            HardwareId = hardwareId;
        }

        public string ActivationKey { get; set; }

        public string CustomerName { get; set; }

        public string HardwareId { get; set; }

        /// <summary>
        /// Set by ProductLicence after each check; it is not a proof of a licence by itself.
        /// </summary>
        public bool IsActive { get; set; }

        public string RegistrationKey { get; set; }
    }
}
