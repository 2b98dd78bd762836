// Stand-in for the licence server's client (SoftActivate.Licensing). There is no licence server
// here: every activation is refused, asynchronously as the real client reports, and no saved key
// is ever confirmed.
using System;
using System.Threading;

namespace SoftActivate.Licensing
{
    public delegate void LicensingCompleteEventHandler();
    public delegate void LicensingExceptionEventHandler(Exception ex);

    public class LicensingClient
    {
        public event LicensingCompleteEventHandler OnLicensingComplete;
        public event LicensingExceptionEventHandler OnLicensingException;

        /// <summary>
        /// The activation key the server sent; only a completed activation has one.
        /// </summary>
        public string ActivationKey { get; private set; } = "";

        /// <summary>
        /// Reports the server's answer on another thread, after the round trip a real server takes.
        /// </summary>
        public void BeginActivation(string productKey, string hardwareId)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(500);
                LicensingExceptionEventHandler handler = OnLicensingException;
                if (handler != null)
                {
                    handler(new Exception("The licence server refused the activation of " + productKey + "."));
                }
            });
        }

        public bool ValidateActivation(string productKey, string hardwareId, string activationKey)
        {
            return false;
        }
    }
}
