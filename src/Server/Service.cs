/*
 * Hosts a WebSocket server on port 443 that serves files from the working directory. Its TLS
 * certificate comes from an encrypted file named by the "wss" app setting. Hosting builds the
 * server, loads the certificate through GetCertificate and starts listening. It then runs
 * TestClient on a foreground thread, which connects, sends "Hello" once the connection opens and
 * disposes itself on the first text frame received.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;
using DranoTec.Helper;
using WebSockets;
using WebSockets.Client;
using WebSockets.Common;
using WebSockets.Events;
using WebSockets.Server;


namespace DranoTec.Server
{
	public class Service
	{
		/// <summary>
		/// Set only by Hosting and kept in a static field for the life of the process.
		/// </summary>
		private static WebServer _server;

		/// <summary>
		/// state must be the URL string. OpenBlocking holds this thread until the connection ends,
		/// so the using block disposes the client only after the exchange.
		/// </summary>
		static void TestClient(object state)
		{
			try
			{
				var url = (string)state;
				using (var client = new ChatWebSocketClient(true))
				{
					var uri = new Uri(url);
					client.TextFrame += Client_TextFrame;
					client.ConnectionOpened += Client_ConnectionOpened;
					client.OpenBlocking(uri);
				}

				log.Info("Client finished, press any key");
			}
			catch (Exception ex)
			{
				log.Error(ex.ToString());
				log.Info("Client terminated: Press any key");
			}
		}

		private static void Client_ConnectionOpened(object sender, EventArgs e)
		{
			log.Info("Client: Connection Opened");
			((ChatWebSocketClient)sender).Send("Hello");
		}

		private static void Client_TextFrame(object sender, TextFrameEventArgs e)
		{
			log.InfoFormat("Client: {0}", e.Text);
			((ChatWebSocketClient)sender).Dispose();
		}

		/// <summary>
		/// Returns null when the file is missing or any step fails, and that null is passed
		/// straight to Listen.
		/// </summary>
		private static X509Certificate2 GetCertificate()
		{
			X509Certificate2 cert = null;
			string passPhrase = KeyProperties.passPhrase();
			string initVector = KeyProperties.initVector();
			int keySize = KeyProperties.keySize();
			string certFile = System.Configuration.ConfigurationManager.AppSettings.Get("wss");
			try
			{
				// Resolved against the current working directory, not the executable's folder.
				string certPath = Directory.GetCurrentDirectory() + "/" + certFile;
				Console.WriteLine("certFile : " + certPath);
				if (!File.Exists(certPath))
				{
					Console.WriteLine("Certificate file not found");
					throw new FileNotFoundException("Certificate file not found: " + certPath);
				}

				string encryptedBase64 = File.ReadAllText(certPath, System.Text.Encoding.UTF8);
				EncryptDecryptHelper decryption = new EncryptDecryptHelper(initVector, keySize);
				// Decrypts first, then Base64-decodes, so the decrypted text must itself be Base64
				// PKCS#12 data.
				byte[] pfxBytes = Convert.FromBase64String(decryption.DecryptString(encryptedBase64, passPhrase));

				string Password = "<pfx-password>";
				cert = new X509Certificate2(pfxBytes, Password);
				log.Info("Successfully loaded certificate");
			}
			catch (Exception ex)
			{
				log.Info("GetCertificate SSL Exception : " + ex);
			}
			return cert;
		}

		public static void Hosting()
		{
			try
			{
				int httpsPort = 443;

				string filesPath = Directory.GetCurrentDirectory();

				// Falls back to the application base directory when the working directory is gone.
				if (!Directory.Exists(filesPath))
				{
					string assemblyFolder = AppDomain.CurrentDomain.BaseDirectory;
					log.ErrorFormat("Webroot folder {0} not found. Using application base directory: {1}", filesPath, assemblyFolder);
					filesPath = assemblyFolder;
				}

				_server = new WebServer(new ServiceFactory(filesPath));


				if (httpsPort == 443)
				{
					X509Certificate2 cert = GetCertificate();
					_server.Listen(httpsPort, cert);
				}
				else
				{
					_server.Listen(httpsPort);
				}

				// but since this is a demo, lets connect to our server
				new Thread(TestClient) { IsBackground = false }.Start("wss://server.example/chat");

			}
			catch (Exception ex)
			{
				log.Error(typeof(Service), ex);
			}
		}
		private static readonly log4net.ILog log =
	   log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}

	/// <summary>
	/// This WebSocket client just demonstrates how to instantiate and use a client websocket
	/// </summary>	
	internal class ChatWebSocketClient : WebSocketClient
	{
		public ChatWebSocketClient(bool noDelay) : base(noDelay)
		{
		}


		public void Send(string text)
		{
			// Encodes the text as UTF-8 and sends it as a single text frame.
			var bytes = System.Text.Encoding.UTF8.GetBytes(text);
			Send(WebSocketOpCode.TextFrame, bytes);
		}
	}
}
