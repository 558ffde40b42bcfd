using Foundation;
using System;
using System.IO;
using AppKit;

namespace DranoTec
{
	[Register ("QuickSetupViewController")]
	public class QuickSetupViewController : NSViewController
	{
		public QuickSetupViewController (System.IntPtr handle) : base (handle)
		{
		}

		public string ErrorCode { get; set; }
		public string ErrorMsg { get; set; }
		public string FileName { get; set; }
		public string FilePath { get; set; }
		public string FileExt { get; private set; }

		public override void ViewDidAppear()
		{
			try
			{
				Helper.StatusInfo CardDetails = Helper.TokenPresent.Token();
				log.Info("ErrCode : " + CardDetails.ErrCode);
				log.Info("ErrMsg : " + CardDetails.ErrMsg);
				ErrorCode = CardDetails.ErrCode;
				ErrorMsg = CardDetails.ErrMsg;
				TokenTypeLabel.StringValue = CardDetails.ErrMsg;
			}
			catch (Exception ex)
			{
				log.Error("Error DetectToken : " + ex);
			}
		}
		public override void ViewWillAppear()
		{
			base.ViewWillAppear();
		}

		[Outlet]
		private NSTextField LblFilePath { get; set; }

		[Outlet]
		private NSSecureTextField SoftCertPin { get; set; }

		[Outlet]
		private NSSecureTextField TokenPin { get; set; }

		[Outlet]
		private NSTextField TokenTypeLabel { get; set; }

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		[Action("Browse:")]
		private void Browse(Foundation.NSObject sender)
		{
			NSOpenPanel dlg = NSOpenPanel.OpenPanel;
			dlg.CanChooseFiles = true;
			dlg.CanChooseDirectories = false;

			dlg.AllowedFileTypes = new string[] { "p12", "pfx" };

			if (dlg.RunModal() == 1)
			{
				// Nab the first file
				var url = dlg.Urls[0];
				if (url != null)
				{
					var path = url.Path;
					var content = File.ReadAllText(path);

					string ext = Path.GetExtension(path);

					FilePath = path;
					FileExt = ext;
					LblFilePath.StringValue = path;
				}
			}

		}

		[Action("LoginSoftCert:")]
		private void LoginSoftCert(Foundation.NSObject sender)
		{
			try
			{
				string softCertPassword = this.SoftCertPin.StringValue;

				if (FilePath != null && (FileExt == ".p12" || FileExt == ".pfx") && this.SoftCertPin.StringValue != "")
				{
					Helper.ReadSoftCert readSoft = new Helper.ReadSoftCert();
					Helper.CertDetails CardDetails = readSoft.GetSoftCert("SafeNet", FilePath, softCertPassword);
					if (CardDetails.ErrCode == "000")
					{
						NSStoryboard storyBoard = NSStoryboard.FromName("Main", null);
						storyBoard.InstantiateController("rightview");
						Storyboard.InstantiateControllerWithIdentifier("rightview");
						NSAlert alert = new NSAlert()
						{
							AlertStyle = NSAlertStyle.Informational,
							InformativeText = "Please click View Certificate",
							MessageText = CardDetails.ErrMsg
						};
						alert.RunModal();
					}
					else
					{
						NSAlert alert = new NSAlert()
						{
							AlertStyle = NSAlertStyle.Critical,
							InformativeText = CardDetails.ErrMsg,
							MessageText = "Error to Read SoftCert"
						};
						alert.RunModal();
						log.Error("Error Read Softcert" + CardDetails.ErrMsg);
					}
				}
				else if (FilePath == null)
				{
					NSAlert alert = new NSAlert()
					{
						AlertStyle = NSAlertStyle.Critical,
						MessageText = "Error to Read SoftCert",
						InformativeText = "Please select your PFX file",
					};
					alert.RunModal();
				}
				else if (FilePath != null && FileExt != null && this.SoftCertPin.StringValue == "")
				{
					NSAlert alert = new NSAlert()
					{
						AlertStyle = NSAlertStyle.Critical,
						MessageText = "Error to Read SoftCert",
						InformativeText = "Please Enter Your .p12 Pin"
					};
					alert.RunModal();
				}
				else if (FilePath != null && (FileExt != ".p12" || FileExt != ".pfx") && this.SoftCertPin.StringValue != "")
				{
					NSAlert alert = new NSAlert()
					{
						AlertStyle = NSAlertStyle.Critical,
						MessageText = "Error to Read SoftCert",
						InformativeText = "Please select your PFX file Extension only"
					};
					alert.RunModal();
				}
			}
			catch (Exception ex)
			{
				log.Error("Exception in LoginSoftCert : " + ex);
			}

		}

		[Action("LoginToken:")]
		private void LoginToken(Foundation.NSObject sender)
		{
			try
			{
				string tokenpin = this.TokenPin.StringValue;
				Helper.ReadTokenCert readToken = new Helper.ReadTokenCert();
				Helper.CertDetails CardDetails = readToken.GetTokenCert("Token", ErrorMsg, tokenpin);
				if (CardDetails.ErrCode == "000")
				{
					NSStoryboard storyBoard = NSStoryboard.FromName("Main", null);
					storyBoard.InstantiateController("rightview");
					RightViewController mainWindowController = Storyboard.InstantiateControllerWithIdentifier("rightview") as RightViewController;
					mainWindowController.ShowView(SubviewType.MyCertificate);

					NSAlert alert = new NSAlert()
					{
						AlertStyle = NSAlertStyle.Informational,
						InformativeText = "Please click View Certificate",
						MessageText = CardDetails.ErrMsg
					};
					alert.RunModal();
				}
				else
				{
					NSAlert alert = new NSAlert()
					{
						AlertStyle = NSAlertStyle.Critical,
						InformativeText = CardDetails.ErrMsg,
						MessageText = "Error to Read Token"
					};
					alert.RunModal();
				}

			}
			catch (Exception ex)
			{
				log.Error("ex : " + ex);
			}

		}

		void ReleaseDesignerOutlets()
		{
			if (TokenPin != null)
			{
				TokenPin.Dispose();
				TokenPin = null;
			}

			if (TokenTypeLabel != null)
			{
				TokenTypeLabel.Dispose();
				TokenTypeLabel = null;
			}

			if (LblFilePath != null)
			{
				LblFilePath.Dispose();
				LblFilePath = null;
			}

			if (SoftCertPin != null)
			{
				SoftCertPin.Dispose();
				SoftCertPin = null;
			}
		}
	}
}
