/*
 * Plays the ECR side for the tests. Each Join opens a TCP connection to the form's server and
 * starts a thread that records every line it receives and answers each '? ' question with Answer's
 * reply. Tests poll that record through Saw and Until, and Dispose cancels any open receipt and
 * exits the form before closing the sockets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ParkApp_demo;

namespace Tests
{
	// Plays the ECR: connects to FormMain's server on port 59000, keeps the lines it is sent, answers the "? " lines.
	class Ecr : IDisposable
	{
		public FormMain Form = new FormMain();
		public Func<string, string> Answer = q => "";
		public List<TcpClient> Clients = new List<TcpClient>();
		private List<string> lines = new List<string>();

		public Ecr Connect()
		{
			Join();
			Until(() => Form.PID_Get_Status());
			Thread.Sleep(100);
			return this;
		}

		public void Join()
		{
			TcpClient client = new TcpClient("127.0.0.1", 59000);
			Clients.Add(client);
			new Thread(() => read(client)) { IsBackground = true }.Start();
		}

		private void read(TcpClient client)
		{
			try
			{
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					lock (lines) lines.Add(line);
					// Answer is read afresh on each question, so a test may swap it between calls,
					// and AutoFlush sends the reply at once.
					if (line.StartsWith("? ")) writer.WriteLine(Answer(line.Substring(2)));
				}
			}
			catch (Exception)
			{
			}
		}

		// Whether the line has come, whole, that many times within five seconds.
		public bool Saw(string line, int times = 1)
		{
			return Until(() =>
			{
				lock (lines) return lines.Count(l => l == line) >= times;
			});
		}

		public static bool Until(Func<bool> done)
		{
			// Tries at most 250 times, 20 ms apart, then one last check decides the result.
			for (int i = 0; i < 250 && !done(); i++)
			{
				Thread.Sleep(20);
			}
			return done();
		}

		public void Dispose()
		{
			try
			{
				if (Form.PID_Get_Receipt_Open()) Form.PID_Cancel_Receipt();
				Form.PID_Exit();
			}
			catch (Exception)
			{
			}
			Clients.ForEach(c => c.Close());
		}
	}
}
