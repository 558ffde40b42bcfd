using Foundation;
using System.CodeDom.Compiler;
using System;
using AppKit;

namespace DranoTec
{
	[Register ("LoginViewController")]
	public class LoginViewController : NSViewController
	{
		public LoginViewController (IntPtr handle) : base (handle)
		{
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
