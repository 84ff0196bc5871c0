// Stand-in for the TCP server that the ECR connects to: real TCP on the given port.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Serv
{
	public class FPTcpServ
	{
		public event EventHandler<Socket> Connected;

		private TcpListener listener;

		public void Start(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}

		private void accept()
		{
			TcpListener l = listener;
			while (true)
			{
				Socket s;
				try
				{
					s = l.AcceptSocket();
				}
				catch (Exception)
				{
					return;
				}
				Connected?.Invoke(this, s);
			}
		}

		public void Stop()
		{
			listener.Stop();
		}
	}
}
