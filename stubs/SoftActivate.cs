// Stand-in for the SoftActivate.Licensing package (not served here). It stands for the key check
// and the activation server, so it always refuses: no key is valid, no key data can be read and no
// licence is acquired. The product stays unregistered.
using System;

namespace SoftActivate.Licensing
{
    public enum LicenseKeyEncoding
    {
        SoftActivate_32_X4
    }

    public enum LicenseKeyFieldType
    {
        SignedIntegerField,
        TextField
    }

    public enum LICENSE_STATUS
    {
        Valid,
        Invalid,
        Expired
    }

    /// <summary>The layout of a licence key; nothing here reads it.</summary>
    public class KeyTemplate
    {
        public int CharactersPerGroup { get; set; }
        public int DataSize { get; set; }
        public LicenseKeyEncoding Encoding { get; set; }
        public string GroupSeparator { get; set; }
        public int NumberOfGroups { get; set; }
        public int SignatureSize { get; set; }
        public int ValidationDataSize { get; set; }

        public void AddDataField(string name, LicenseKeyFieldType type, int size, int offset)
        {
        }

        public void AddValidationField(string name, LicenseKeyFieldType type, int size, int offset)
        {
        }

        public void SetPublicKey(string publicKey)
        {
        }
    }

    /// <summary>Checks a key against a template: no key passes here.</summary>
    public class KeyValidator
    {
        public KeyValidator(KeyTemplate template, string key)
        {
        }

        public bool IsKeyValid()
        {
            return false;
        }

        /// <summary>An invalid key holds no data, so every field reads 0.</summary>
        public int QueryIntKeyData(string name)
        {
            return 0;
        }

        public byte[] QueryValidationData()
        {
            return new byte[0];
        }

        public void SetValidationData(string name, string value)
        {
        }
    }

    /// <summary>The activation server's client: it acquires nothing and no licence is valid.</summary>
    public class LicensingClient
    {
        public LicensingClient(string server, KeyTemplate template, string key, byte[] validationData, int productId, string version)
        {
        }

        public LicensingClient(KeyTemplate template, string key, byte[] validationData, string hardwareId, string activationKey)
        {
            HardwareId = hardwareId;
        }

        public string ActivationKey { get; private set; }
        public string HardwareId { get; private set; }
        public LICENSE_STATUS LicenseStatus { get; private set; } = LICENSE_STATUS.Invalid;

        public void AcquireLicense()
        {
            LicenseStatus = LICENSE_STATUS.Invalid;
        }

        public bool IsLicenseValid()
        {
            return false;
        }
    }

    public static class KeyHelper
    {
        /// <summary>An identifier of this machine, built from its name.</summary>
        public static string GetCurrentHardwareId()
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));
        }
    }
}
