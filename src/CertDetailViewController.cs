/*
 * Fills the certificate detail sheet's labels each time its view appears, from the certificate XML
 * found at the current directory joined with the CertData setting.
 */
using Foundation;
using System;
using System.Configuration;
using System.IO;
using AppKit;
using DranoTec.Helper;

namespace DranoTec
{
	[Register ("CertDetailViewController")]
	public class CertDetailViewController : NSViewController
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public CertDetailViewController (IntPtr handle) : base (handle)
		{
		}

		[Outlet]
		public NSTextField LblOwner { get; private set; }

		[Outlet]
		public NSTextField LblID { get; private set; }

		[Outlet]
		public NSTextField LblOrg { get; private set; }

		[Outlet]
		public NSTextField LblIssuer { get; private set; }

		[Outlet]
		public NSTextField LblValidity { get; private set; }

		[Outlet]
		public NSTextField LblStatus { get; private set; }

		[Outlet]
		public NSTextField LblStorage { get; private set; }

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			CertXMLInfoHandler certHandler = new CertXMLInfoHandler ();
			// The path is a plain string join, so CertData must start with a separator, as in
			// "/Users/me" + "/cert.xml". A failed read is logged but its result is still shown,
			// and the ?? fallbacks leave missing fields blank.
			CertDetails cert = certHandler.ReadCertXML (Directory.GetCurrentDirectory () + ConfigurationManager.AppSettings.Get ("CertData"));
			log.Info ("Read CertInfo XML : " + cert.ErrCode + " - " + cert.ErrMsg);

			LblOwner.StringValue = cert.UserFullName ?? "";
			LblID.StringValue = cert.userSERIALNUMBER ?? "";
			LblOrg.StringValue = cert.UserOrg ?? "";
			LblIssuer.StringValue = cert.CertIssuer ?? "";
			// The dates have no fallback, so when both are missing the label reads just " - ".
			LblValidity.StringValue = cert.CertValidFrom + " - " + cert.CertValidTo;
			LblStatus.StringValue = cert.CertStatus ?? "";
			LblStorage.StringValue = cert.CertStorage ?? "";
		}
	}
}
