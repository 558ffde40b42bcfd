/*
 * Presents a chosen subview as a sheet. For MyCertificate it creates the storyboard controller
 * "certdetail", stores it on the AppDelegate and shows it.
 */
using Foundation;
using System;
using AppKit;

namespace DranoTec
{
	public enum SubviewType
	{
		MyCertificate
	}

	[Register ("RightViewController")]
	public class RightViewController : NSViewController
	{
		public RightViewController (IntPtr handle) : base (handle)
		{
		}

		public void ShowView (SubviewType type)
		{
			switch (type)
			{
				case SubviewType.MyCertificate:
					// The cast throws if the storyboard's "certdetail" controller is of another
					// type.
					var controller = (CertDetailViewController)Storyboard.InstantiateControllerWithIdentifier ("certdetail");
					if (NSApplication.SharedApplication?.Delegate is AppDelegate appDelegate)
					{
						appDelegate.CertDetailViewController = controller;
					}
					PresentViewControllerAsSheet (controller);
					break;
			}
		}
	}
}
