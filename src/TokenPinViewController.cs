/*
 * Registers a storyboard view controller that adds only the native-handle constructor to
 * NSViewController.
 */
using Foundation;
using System;
using AppKit;

namespace DranoTec
{
	[Register ("TokenPinViewController")]
	public class TokenPinViewController : NSViewController
	{
		public TokenPinViewController (IntPtr handle) : base (handle)
		{
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
