/*
 * Registers a storyboard view controller that adds only the native-handle constructor to
 * NSViewController.
 */
using Foundation;
using System;
using AppKit;

namespace DranoTec
{
	[Register ("LeftViewController")]
	public class LeftViewController : NSViewController
	{
		public LeftViewController (IntPtr handle) : base (handle)
		{
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
