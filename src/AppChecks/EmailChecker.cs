#region using

using System;
using System.IO;
using System.Net.Configuration;
using System.Net.Sockets;
using Quaretix.InShop.Misc.General;

#endregion

namespace Quaretix.InShop.ShopManager.AppChecks
{
	/// <summary>
	/// Health check for SMTP server access: the server of web.config's system.net/mailSettings/smtp
	/// greets, and accepts EHLO.
	/// </summary>
	internal class EmailChecker : IAppChecker
	{
		#region IAppChecker

		public string CheckName
		{
			get { return "Email"; }
		}

		public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
		{
			AppCheckResult result = new AppCheckResult();
			if(options == null)
				options = new AppCheckOptions();
			DateTime startTime = DateTime.Now;

			try
			{
				result.CheckName = CheckName;

				SmtpSection smtp = System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
				// A missing section or network element counts as no host, which gives a warning
				// rather than an error.
				string host = smtp != null && smtp.Network != null ? smtp.Network.Host : null;
				if(String.IsNullOrEmpty(host))
				{
					result.AddWarning("No SMTP server is configured");
				}
				else
				{
					int port = smtp.Network.Port;
					using(TcpClient client = new TcpClient())
					{
						// Read and write time out after 10 s, so a silent server ends in an
						// exception caught below. The Connect call is not bounded by these
						// timeouts.
						client.ReceiveTimeout = client.SendTimeout = 10000;
						client.Connect(host, port);
						using(NetworkStream stream = client.GetStream())
						using(StreamReader reader = new StreamReader(stream))
						using(StreamWriter writer = new StreamWriter(stream))
						{
							// SMTP lines must end with CRLF, whatever the platform's newline is.
							writer.NewLine = "\r\n";
							// Each command must go out before its reply is read. A buffered EHLO
							// would leave readReply waiting.
							writer.AutoFlush = true;
							string greeting = readReply(reader);
							// 220 is the server's ready greeting. Any other reply, or an empty one
							// from a closed connection, is reported as a refusal.
							if(!greeting.StartsWith("220"))
							{
								result.AddError("SMTP server {0}:{1} refuses: {2}", host, port, greeting);
							}
							else
							{
								writer.WriteLine("EHLO " + Environment.MachineName);
								string ehlo = readReply(reader);
								if(ehlo.StartsWith("250"))
									result.AddMainInfo("SMTP server {0}:{1} is accessible", host, port);
								else
									result.AddError("SMTP server {0}:{1} does not accept EHLO: {2}", host, port, ehlo);
								// The reply to QUIT is not read. Disposing the client closes the
								// connection.
								writer.WriteLine("QUIT");
							}
						}
					}
				}

				if(options.IncludeDuration)
				{
					TimeSpan duration = DateTime.Now - startTime;
					result.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(duration)));
				}
			}
			catch(Exception ex)
			{
				// Unlike the database check, any exception here becomes an error of the result and
				// not CHECK_FAILED.
				result.AddError("SMTP server is not accessible: {0}", ex.Message);
				shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
			}
			return result;
		}

		public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
		{
			return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
		}

		#endregion

		/// <summary>
		/// Reads one SMTP reply; a multi-line reply ends with the line whose code is followed by a space.
		/// </summary>
		private static string readReply(StreamReader reader)
		{
			// A null line at the end of the stream becomes empty, and an empty reply fails every
			// code test.
			string line = reader.ReadLine() ?? String.Empty;
			string reply = line;
			// A '-' after the three-digit code means more lines follow. Only the final line is
			// returned: "250-a", "250-b", "250 ok" gives "250 ok".
			while(line.Length > 3 && line[3] == '-')
			{
				line = reader.ReadLine() ?? String.Empty;
				reply = line;
			}
			return reply;
		}
	}
}
