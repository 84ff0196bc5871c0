// Stand-in for the bank payment link that runs on the ECR: every payment is the ECR's answer.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Tremol
{
	public class Bank
	{
		public event Action KeyExpired;
		public event Action<bool> RemoveDockingAllowed;
		public bool TimerBankEnabled;
		public bool Reconnecting;

		private Serv.TCP_Serial port;
		private byte[][] keys;
		private decimal approved;
		private List<string> rcps = new List<string>();

		public bool ReconnectExpected
		{
			get { return port != null; }
		}

		public int RcpsBufCount
		{
			get { return rcps.Count; }
		}

		public void Init()
		{
			rcps.Clear();
		}

		public void ReconnectStart()
		{
			Reconnecting = true;
		}

		public void ReconnectEnd()
		{
			Reconnecting = false;
		}

		public void SetPort(Serv.TCP_Serial p)
		{
			port = p;
		}

		public void SetKeys(byte[][] k)
		{
			keys = k;
		}

		public int Pay(decimal amount, uint zrep, uint rnum, uint ej, string serial, DateTime time)
		{
			while (true)
			{
				string answer = port.Ask(string.Format(CultureInfo.InvariantCulture, "PAY {0:0.00} {1} {2} {3} {4} {5:yyyy-MM-dd HH:mm:ss}", amount, zrep, rnum, ej, serial, time));
				if (answer != "KEY EXPIRED")
				{
					int ret = int.Parse(answer, CultureInfo.InvariantCulture);
					approved = ret == 0 ? amount : 0;
					return ret;
				}
				KeyExpired?.Invoke();
			}
		}

		public void SaleRcpReq()
		{
			if (approved == 0) return;
			string amount = approved.ToString("0.00", CultureInfo.InvariantCulture);
			rcps.Add("BANK SLIP CUSTOMER " + amount);
			rcps.Add("BANK SLIP SELLER " + amount);
			approved = 0;
		}

		public void RcpsPrint()
		{
			foreach (string rcp in rcps)
			{
				port.WriteLine(rcp);
			}
		}

		public void RcpsSendForLaterPrinting()
		{
			foreach (string rcp in rcps)
			{
				port.WriteLine("LATER " + rcp);
			}
		}

		public void RcpsClearBuf()
		{
			rcps.Clear();
		}

		public void ShowAndWaitRcpsAndPrint()
		{
			string slip = port.Ask("BANK MENU");
			if (slip != "") port.WriteLine(slip);
		}

		public BankComm.LCD_Service GetLCD_Service()
		{
			return new BankComm.LCD_Service(port);
		}

		public BankComm.Article_Service GetArticle_Service()
		{
			return new BankComm.Article_Service();
		}
	}
}
