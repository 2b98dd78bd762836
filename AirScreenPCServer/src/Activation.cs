using System;
using System.Security.Cryptography;
using System.Text;
using SoftActivate.Licensing;

namespace AirScreenPCServer
{
    /// <summary>
    /// Activates a product key for this machine through the licence server, and confirms saved
    /// keys.
    /// </summary>
    static class Activation
    {
        /// <summary>
        /// The name of the result is shown to the user.
        /// </summary>
        public enum ActivateResult
        {
            NotActivated,
            Activated,
            Refused
        }

        public static LicensingClient serverLicensingClient;

        private static ActivateResult activateResult = ActivateResult.NotActivated;
        private static string receivedActivationKey = "";

        /// <summary>
        /// A stable id of this machine, derived from its name.
        /// </summary>
        public static string GetCurrentHardwareId()
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 10).Replace("-", "");
            }
        }

        /// <summary>
        /// Starts the activation and returns the result so far. The client reports later, on another
        /// thread, through its events; GetActivateResult then gives the outcome.
        /// </summary>
        public static ActivateResult ActivateKeys(string productKey, string hardwareId, string activationKey)
        {
            activateResult = ActivateResult.NotActivated;
            receivedActivationKey = "";

            LicensingClient client = new LicensingClient();
            client.OnLicensingComplete += delegate
            {
                receivedActivationKey = client.ActivationKey;
                activateResult = ActivateResult.Activated;
            };
            client.OnLicensingException += delegate (Exception ex)
            {
                activateResult = ActivateResult.Refused;
            };
            serverLicensingClient = client;
            client.BeginActivation(productKey, hardwareId);
            return activateResult;
        }

        public static ActivateResult GetActivateResult(out string activationKey)
        {
            activationKey = receivedActivationKey;
            return activateResult;
        }

        /// <summary>
        /// True when the licence confirms the saved keys for the saved hardware id.
        /// </summary>
        public static bool ConfirmActivation(string productKey, string activationKey, string hardwareId)
        {
            return new LicensingClient().ValidateActivation(productKey, hardwareId, activationKey);
        }
    }
}
