using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RALVAVAN.Message
{
	/// <summary>
	/// Messages of the RALVAVAN parts: their texts, a flash window that closes by itself, and
	/// error reports sent through the user's mail program.
	/// </summary>
	public class iMindMessages
	{
		// Shown once all tries to load the server list have failed.
		public const string n21 = "Failed to load the database server list from the RALVAVAN Web Services. Check your network and firewall settings, then try again.";

		// The text shown when the server list could not be fetched, with the detail of the failure.
		public static string n17(string detail)
		{
			return "RALVAVAN Issue: Failed to get the server list from the RALVAVAN Web Services.\nDetail: " + detail;
		}

		// Shows the message in a small borderless window, on top, for the given milliseconds at the
		// given opacity in percent, then closes it.
		public static void showFlashMessage(string message, int milliseconds, double opacity)
		{
			using(Form frm = new Form())
			{
				frm.FormBorderStyle = FormBorderStyle.None;
				frm.StartPosition = FormStartPosition.CenterScreen;
				frm.ShowInTaskbar = false;
				frm.TopMost = true;
				frm.Opacity = opacity / 100d;
				frm.Size = new Size(400, 80);
				Label lbl = new Label();
				lbl.Dock = DockStyle.Fill;
				lbl.TextAlign = ContentAlignment.MiddleCenter;
				lbl.Text = message;
				frm.Controls.Add(lbl);
				using(Timer tmr = new Timer())
				{
					tmr.Interval = milliseconds;
					tmr.Tick += delegate { tmr.Stop(); frm.Close(); };
					tmr.Start();
					frm.ShowDialog();
				}
			}
		}

		// Opens a new message to the support address (appSettings "RalvavanSupportEmail") in the
		// user's mail program, for the user to complete and send.
		public static void sendErrorEmailToRALVAVAN(string subject, string body)
		{
			try
			{
				Process.Start("mailto:" + ConfigurationManager.AppSettings["RalvavanSupportEmail"]
					+ "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
			}
			catch
			{
				// No mail program could be started.
			}
		}
	}
}
