/*
 * Runs AirScreenLib's startup against settings on disk and in the registry, then reads the results
 * back from AirScreenGlobalParameters. Each test writes its inputs through NativeHelper, calls
 * AirScreenInitLib, and asserts on the static fields it fills. Those fields are static, so a later
 * AirScreenInitLib call in the same test overwrites the values from an earlier one. The licence
 * tests rely on the stub licensing client, which refuses every activation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using AirScreenLib;
using AirScreenPCServer;
using Xunit;

namespace Tests
{
    // Every test here starts from its own empty configuration file and registry key.
    public class AirScreenLibTests
    {
        public AirScreenLibTests()
        {
            // Only the path is set here, under a folder named by a new GUID, so no two tests share
            // a settings file.
            NativeHelper.configureFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "AirScreenPCServer.xml");
            // The key name is the same for every test, so the next line overwrites FirstStart, and
            // a trial date written by the expiry case below does not carry over.
            NativeHelper.registryKeyName = @"Software\AirScreenPCServerTests";
            NativeHelper.WriteRegistry("FirstStart", "");
            // With this set, startup works out Trial or Expired from the saved keys and
            // FirstStart; the licence test later sets it false to show the other path.
            AirScreenGlobalParameters.releaseLicenseCheck = true;
        }

        [Fact]
        public void SavedSettingsComeBackAtStart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "received");
            NativeHelper.WriteConfigureXML("Wallpaper", "sea.png");
            NativeHelper.WriteConfigureXMLAttribute("Annotation", "Location", "Left");
            NativeHelper.WriteConfigureXML("ClientView", "4");
            NativeHelper.WriteConfigureXML("FileSharingToggle", "True");
            NativeHelper.WriteConfigureXML("FileSharingFolder", folder);
            // An address reserved for documentation, so no adapter on the test machine has it and
            // the fallback checked below must happen.
            NativeHelper.WriteConfigureXML("NetworkInterface", "203.0.113.77");
            NativeHelper.WriteConfigureXML("IOSMirrorServerCode", "mirror");
            // Stored as one semicolon-separated string; the assertion below expects it split into
            // two entries.
            NativeHelper.WriteConfigureXML("BroadcastNet", "192.0.2.255;198.51.100.255");
            NativeHelper.WriteConfigureXML("RequestIPs", "192.0.2.9");
            NativeHelper.WriteConfigureXML("PinCode", "9999");
            // The file holds 9999, but the assertion below expects this in-memory 1234 to survive
            // startup.
            AirScreenGlobalParameters.xmlPinCode = "1234";

            AirScreenLibAPI.AirScreenInitLib();

            Assert.Equal("sea.png", AirScreenGlobalParameters.xmlWallpaper);
            Assert.Equal("Left", AirScreenGlobalParameters.xmlAnnotationLocation);
            Assert.Equal("4", AirScreenGlobalParameters.xmlClientView);
            Assert.True(AirScreenGlobalParameters.xmlFileSharingToggle);
            Assert.Equal(folder, AirScreenGlobalParameters.filePath);
            Assert.Equal("mirror", AirScreenGlobalParameters.xmlIOSMirrorCode);
            Assert.Equal(new[] { "192.0.2.255", "198.51.100.255" }, AirScreenGlobalParameters.xmlBroadcastNet);
            Assert.Equal("192.0.2.9", AirScreenGlobalParameters.xmlRequestIPs);
            Assert.Equal("1234", AirScreenGlobalParameters.xmlPinCode);

            // The saved interface is not on this machine, so the first one that is up takes its place.
            Assert.NotEmpty(AirScreenGlobalParameters.availableNetworkInterface);
            Assert.Equal(AirScreenGlobalParameters.availableNetworkInterface[0].Address.ToString(), AirScreenGlobalParameters.xmlNetworkInterfaceIp);
            // Loopback adapters are expected to be left out of the list, so the fallback never
            // picks one.
            Assert.DoesNotContain(AirScreenGlobalParameters.availableNetworkInterface, n => System.Net.IPAddress.IsLoopback(n.Address));

            // Points to a file that was never written, so the next startup must replace the values
            // above with defaults: ClientView 8 and an "AirScreen Files" folder under My
            // Documents.
            NativeHelper.configureFile = NativeHelper.configureFile + ".empty";
            AirScreenLibAPI.AirScreenInitLib();
            Assert.Equal("8", AirScreenGlobalParameters.xmlClientView);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AirScreen Files"), AirScreenGlobalParameters.filePath);
        }

        [Fact]
        public void TrialRunsThirtyDaysAndSavedKeysNeedTheLicenceServer()
        {
            NativeHelper.WriteConfigureXML("ProductKey", "ABCDE-12345-FGHIJ-67890-KLMNO");
            // The activation key is made up, so with the licence check on it cannot confirm the
            // product key.
            NativeHelper.WriteConfigureXML("ActivationKey", "made-up");
            AirScreenLibAPI.AirScreenInitLib();
            Assert.Equal(AirScreenGlobalParameters.LicenseStatus.Trial, AirScreenGlobalParameters.licenseStatus);
            // FirstStart was cleared in the constructor, and the whole trial of 30 days is
            // expected to remain.
            Assert.Equal(30, AirScreenGlobalParameters.trialDaysLeft);

            // A first start 31 days ago is one day past the 30-day trial, so the status becomes
            // Expired.
            NativeHelper.WriteRegistry("FirstStart", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AirScreenLibAPI.AirScreenInitLib();
            Assert.Equal(AirScreenGlobalParameters.LicenseStatus.Expired, AirScreenGlobalParameters.licenseStatus);

            // With the check off, the same expired date and made-up key are expected to give
            // Activated.
            AirScreenGlobalParameters.releaseLicenseCheck = false;
            AirScreenLibAPI.AirScreenInitLib();
            Assert.Equal(AirScreenGlobalParameters.LicenseStatus.Activated, AirScreenGlobalParameters.licenseStatus);
        }

        [Fact]
        public void ProductKeyIsFoundInTypedText()
        {
            // The key is picked out of surrounding text and comes back in upper case.
            Assert.Equal("ABCDE-12345-FGHIJ-67890-KLMNO", NativeHelper.MatchLicenseKey("key: abcde-12345-FGHIJ-67890-klmno, thanks"));
            // The first group has four characters instead of five, so nothing matches and the
            // result is empty.
            Assert.Equal("", NativeHelper.MatchLicenseKey("ABCD-12345-FGHIJ-67890-KLMNO"));
        }

        [Fact]
        public void ActivationIsRefused()
        {
            // Activation runs asynchronously, so the immediate answer is NotActivated; the stub
            // reports its refusal about 500 ms later.
            Assert.Equal(Activation.ActivateResult.NotActivated, Activation.ActivateKeys("ABCDE-12345-FGHIJ-67890-KLMNO", Activation.GetCurrentHardwareId(), ""));
            ManualResetEvent reported = new ManualResetEvent(false);
            // The handler is added after the call, which still works because the stub waits before
            // it raises the event.
            Activation.serverLicensingClient.OnLicensingException += ex => reported.Set();

            Assert.True(reported.WaitOne(5000));
            string activationKey;
            // Once the refusal has arrived, the stored result is Refused and no activation key is
            // handed back.
            Assert.Equal(Activation.ActivateResult.Refused, Activation.GetActivateResult(out activationKey));
            Assert.Equal("", activationKey);
        }
    }
}
