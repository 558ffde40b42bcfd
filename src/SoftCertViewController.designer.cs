using Foundation;
using System.CodeDom.Compiler;
using System;
using AppKit;

namespace DranoTec
{
	[Register ("SoftCertViewController")]
	public class SoftCertViewController : NSViewController
	{
		public SoftCertViewController (IntPtr handle) : base (handle)
		{
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
