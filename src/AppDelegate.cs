/*
 * Starts a local Nancy HTTP host at the URL in the LocalApi app setting once launching finishes,
 * then calls Service.Hosting, and stops the host when the app terminates.
 */
using System;
using System.Configuration;
using AppKit;
using Foundation;
using Nancy.Hosting.Self;
using DranoTec.Server;

namespace DranoTec
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private NancyHost host;

		public CertDetailViewController CertDetailViewController { get; set; }
		public LeftViewController LeftViewController { get; set; }
		public TokenPinViewController TokenPinViewController { get; set; }

		public override void DidFinishLaunching(NSNotification notification)
		{
			string url = ConfigurationManager.AppSettings.Get("LocalApi");
			host = new NancyHost(new Uri(url));
			host.Start();
			log.Info("Local API listening on " + url);

			Service.Hosting();
		}

		public override void WillTerminate(NSNotification notification)
		{
			// host stays null if DidFinishLaunching threw before assigning it, for example when
			// LocalApi is missing and the Uri constructor fails; the null check covers that case.
			host?.Stop();
		}
	}
}
