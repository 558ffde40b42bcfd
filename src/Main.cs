/*
 * Entry point: log4net reads its settings from the app config, and Cocoa then runs with an
 * AppDelegate.
 */
using AppKit;

[assembly: log4net.Config.XmlConfigurator]

namespace DranoTec
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			NSApplication.Init();
			NSApplication.SharedApplication.Delegate = new AppDelegate();
			NSApplication.Main(args);
		}
	}
}
