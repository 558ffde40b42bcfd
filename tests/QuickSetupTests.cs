using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using AppKit;
using DranoTec.Handler;
using DranoTec.Helper;
using Xunit;

namespace DranoTec.Tests
{
    /// <summary>Drives the quick setup screen as Cocoa would: controller from the storyboard, typed fields, actions.</summary>
    public class QuickSetupTests
    {
        private readonly QuickSetupViewController screen;

        public QuickSetupTests()
        {
            Setup.StartAgent();
            NSOpenPanel.OpenPanel.ChooseFile(null);
            screen = (QuickSetupViewController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("quicksetup");
        }

        private NSTextField Field(string outlet)
        {
            return (NSTextField)typeof(QuickSetupViewController).GetProperty(outlet, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen);
        }

        /// <summary>Runs an action and returns what its alerts wrote.</summary>
        private string Press(string action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(QuickSetupViewController).GetMethod(action, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(screen, new object[] { null });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string LoginSoftCert(string file, string pin)
        {
            if (file != null)
            {
                NSOpenPanel.OpenPanel.ChooseFile(file);
                Press("Browse");
            }
            Field("SoftCertPin").StringValue = pin;
            return Press("LoginSoftCert");
        }

        [Fact]
        public void SoftCertificateSetup()
        {
            File.Delete(Setup.CertXml);

            string alerts = LoginSoftCert(Setup.ValidSoftCert, Setup.SoftPin);

            Assert.Equal(Setup.ValidSoftCert, Field("LblFilePath").StringValue);
            Assert.Contains("[NSAlert Informational] Read SoftCert Success: Please click View Certificate", alerts);
            Assert.Equal(Setup.SoftId, new CertXMLInfoHandler().ReadCertXML(Setup.CertXml).userSERIALNUMBER);
        }

        [Fact]
        public void TokenSetupShowsTheCertificate()
        {
            File.Delete(Setup.CertXml);

            screen.ViewDidAppear();
            Assert.Equal(Setup.TokenType, Field("TokenTypeLabel").StringValue);
            Field("TokenPin").StringValue = Setup.TokenPin;
            string alerts = Press("LoginToken");

            Assert.Contains("[NSAlert Informational] Read Token Success", alerts);
            var certificateView = ((AppDelegate)NSApplication.SharedApplication.Delegate).CertDetailViewController;
            Assert.Equal("TOKEN USER", certificateView.LblOwner.StringValue);
            Assert.Equal(Setup.TokenId, certificateView.LblID.StringValue);
            Assert.Equal("Token", certificateView.LblStorage.StringValue);
        }

        [Fact]
        public void SoftCertificateSetupErrors()
        {
            Assert.Contains("Please select your PFX file", LoginSoftCert(null, ""));
            Assert.Contains("Please Enter Your .p12 Pin", LoginSoftCert(Setup.ValidSoftCert, ""));
            string notACertificate = Path.Combine(Path.GetTempPath(), "security-tests-certificate.txt");
            File.WriteAllText(notACertificate, "not a certificate");
            Assert.Contains("Please select your PFX file Extension only", LoginSoftCert(notACertificate, Setup.SoftPin));
            Assert.Contains("Error to Read SoftCert: Incorrect SoftCert Pin", LoginSoftCert(Setup.ValidSoftCert, "wrong-pin"));
        }

        [Fact]
        public void PinDialogCompletesWithTheButtonPressed()
        {
            Task<Show_Dialog.MessageResult> pressed = new Show_Dialog().getPin("Signing PDF", "Enter your PIN");

            Assert.True(pressed.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(Show_Dialog.MessageResult.OK, pressed.Result);
        }
    }
}
