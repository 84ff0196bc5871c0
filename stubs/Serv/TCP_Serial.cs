// Stand-in for the ECR's connection: one text line a message; a line starting "? " waits for the ECR's one-line answer.
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Serv
{
	/// <summary>
	/// Writes each message to the socket as one UTF-8 line; Ask sends "? " plus the question, then
	/// blocks until one reply line arrives, throwing IOException if the stream ends.
	/// </summary>
	public class TCP_Serial
	{
		private Socket sock;
		private StreamReader reader;

		public TCP_Serial(Socket s)
		{
			sock = s;
			reader = new StreamReader(new NetworkStream(s), Encoding.UTF8);
		}

		public int ReadTimeout
		{
			get { return sock.ReceiveTimeout; }
			set { sock.ReceiveTimeout = value; }
		}

		public int WriteTimeout
		{
			get { return sock.SendTimeout; }
			set { sock.SendTimeout = value; }
		}

		public bool IsOpen
		{
			get { return sock.Connected; }
		}

		public void WriteLine(string line)
		{
			sock.Send(Encoding.UTF8.GetBytes(line + "\n"));
		}

		public string Ask(string question)
		{
			WriteLine("? " + question);
			string answer = reader.ReadLine();
			if (answer == null)
			{
				throw new IOException("The ECR closed the connection");
			}
			return answer;
		}

		public void Close()
		{
			sock.Close();
		}
	}
}
