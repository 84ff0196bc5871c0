// Stand-in for the fiscal printer (the ECR) and its library: receipts are computed here, the printer's own data is asked of the ECR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Tremol
{
	public class FP : IDisposable
	{
		public enum SaleType
		{
			Sales,
			Invoice,
			Advance
		}

		public enum DiscAddType
		{
			LastSale,
			Subtotal
		}

		public class TPayType
		{
			public int Number;
		}

		public class Article
		{
			public string Name;
			public string Unit;

			public Article(string name, string group, int id, string unit)
			{
				Name = name;
				Unit = unit;
			}
		}

		public class InvInfo
		{
			public string invNum;
			public DateTime inv_date;
			public string clientIdNum;
			public char typeFatura;
			public char typeInvRec;
			public char typeClientIdNum;
		}

		public class AdvanceInfo
		{
			public decimal amount;
			public string clientID;
			public char type;
			public string name;
			public string address;
		}

		public class Status
		{
			public bool OpenFiscalReceipt;
			public bool OpenNonFiscalReceipt;
		}

		public class LastDailyReportInfo
		{
			public int NoLastDailyReceipt;
			public int NoLastZRep;
			public string DateTimeLastFiscRec;
			public int NoEJ;
		}

		public class ZRepData
		{
			private int number;
			private int receipts;
			private decimal total;

			public ZRepData(FP fp)
			{
				number = fp.lastZ + 1;
				receipts = fp.receipts;
				total = fp.dayTotal;
			}

			public override string ToString()
			{
				return number + ";" + receipts + ";" + Money(total);
			}
		}

		public Serv.TCP_Serial port;
		public bool GMP3;
		public bool GMP3_Force;

		private byte[][] keys;
		private string operatorName = "";
		// The open document's lines (null: none is open) and the last closed one's.
		private List<string> doc;
		private List<string> lastDoc;
		private bool demo;
		private bool spool;
		private decimal total;
		private decimal paid;
		private decimal lastSale;
		// The day since the last Z report.
		private int receipts;
		private int lastZ;
		private decimal dayTotal;
		private string lastFiscal = "";

		private static string Money(decimal d)
		{
			return d.ToString("0.00", CultureInfo.InvariantCulture);
		}

		private Serv.TCP_Serial Port()
		{
			if (port == null || !port.IsOpen)
			{
				throw new FPException(1, "No connection to the ECR");
			}
			return port;
		}

		private void Print(string line)
		{
			Port();
			if (doc != null)
			{
				doc.Add(line);
				if (spool) return;
			}
			port.WriteLine(line);
		}

		private string Ask(string question)
		{
			return Port().Ask(question);
		}

		private void NeedReceipt()
		{
			if (doc == null)
			{
				throw new FPException(2, "No receipt is open");
			}
		}

		private void EndDocument()
		{
			if (spool)
			{
				foreach (string line in doc)
				{
					port.WriteLine(line);
				}
			}
			doc = null;
		}

		public string GetVersion()
		{
			return Ask("VERSION");
		}

		public string GetFactoryNumber()
		{
			return Ask("FACTORY NUMBER");
		}

		public string GetTaxNumber()
		{
			return Ask("TAX NUMBER");
		}

		public DateTime GetDateTime()
		{
			return DateTime.ParseExact(Ask("DATE TIME"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public int GetDecimalPoint()
		{
			return int.Parse(Ask("DECIMAL POINT"), CultureInfo.InvariantCulture);
		}

		public string TGetUniqueReceiptNumber()
		{
			string answer = Ask("UNIQUE NUMBER");
			return answer == "" ? null : answer;
		}

		public string SendCommandGetString(string format, params object[] args)
		{
			return Ask(string.Format(format, args));
		}

		public void TOpenReceipt(SaleType type, bool demo, bool spool, object info, string uniqueNumber)
		{
			Port();
			if (doc != null)
			{
				throw new FPException(4, "A receipt is already open");
			}
			doc = new List<string>();
			this.demo = demo;
			this.spool = spool;
			total = paid = lastSale = 0;
			Print((demo ? "NON-FISCAL " : "") + type.ToString().ToUpperInvariant() + " " + uniqueNumber);
			Print("OPERATOR " + operatorName);
			InvInfo inv = info as InvInfo;
			if (inv != null)
			{
				Print("INVOICE " + inv.invNum + " " + inv.inv_date.ToString("yyyy-MM-dd") + " " + inv.typeFatura + inv.typeInvRec + " CLIENT " + inv.typeClientIdNum + " " + inv.clientIdNum);
			}
			AdvanceInfo adv = info as AdvanceInfo;
			if (adv != null)
			{
				total = adv.amount;
				Print("ADVANCE " + Money(adv.amount) + " " + adv.name + " " + adv.type + " " + adv.clientID + " " + adv.address);
			}
		}

		public void TSellItem(Article article, decimal price, decimal quantity)
		{
			NeedReceipt();
			lastSale = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
			total += lastSale;
			Print(article.Name + " " + quantity.ToString(CultureInfo.InvariantCulture) + " " + article.Unit + " x " + Money(price) + " = " + Money(lastSale));
		}

		public void TDiscountAddition(DiscAddType type, string text, decimal value, bool percent, bool print)
		{
			NeedReceipt();
			decimal amount = value;
			if (percent)
			{
				amount = Math.Round((type == DiscAddType.LastSale ? lastSale : total) * value / 100, 2, MidpointRounding.AwayFromZero);
			}
			total += amount;
			Print((amount < 0 ? "DISCOUNT " : "ADDITION ") + text + " " + Money(amount));
		}

		public void TPayment(TPayType type, decimal amount, bool print)
		{
			NeedReceipt();
			paid += amount;
			Print("PAYMENT " + type.Number + " " + Money(amount));
			if (paid > total) Print("CHANGE " + Money(paid - total));
		}

		public decimal TSubtotal(bool print, bool display, int discountType = 0, bool percent = false)
		{
			NeedReceipt();
			if (print) Print("SUBTOTAL " + Money(total));
			return Math.Max(0, total - paid);
		}

		public decimal TSubtotal(bool print, int discountType)
		{
			return TSubtotal(print, false, discountType);
		}

		public void CloseFiscalReceipt()
		{
			NeedReceipt();
			if (paid < total)
			{
				throw new FPException(5, "The receipt is not paid");
			}
			Print("TOTAL " + Money(total));
			if (!demo)
			{
				receipts++;
				dayTotal += total;
				lastFiscal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			lastDoc = doc;
			EndDocument();
		}

		public void CancelFiscalReceipt()
		{
			NeedReceipt();
			Print("CANCELLED");
			EndDocument();
		}

		public Status GetStatus()
		{
			return new Status { OpenFiscalReceipt = doc != null && !demo, OpenNonFiscalReceipt = doc != null && demo };
		}

		public void PrintDuplicate()
		{
			Port();
			if (lastDoc == null)
			{
				throw new FPException(6, "No document to duplicate");
			}
			port.WriteLine("DUPLICATE");
			foreach (string line in lastDoc)
			{
				port.WriteLine(line);
			}
		}

		public void TForcePrintBankSellerRcps()
		{
			Print("PRINT BANK SLIPS");
		}

		public void ReportDaily(bool zReport)
		{
			if (doc != null)
			{
				throw new FPException(8, "Close the receipt first");
			}
			Print((zReport ? "Z" : "X") + " REPORT " + new ZRepData(this));
		}

		public void ReportDaily2()
		{
			ReportDaily(true);
			lastZ++;
			receipts = 0;
			dayTotal = 0;
		}

		public LastDailyReportInfo GetLastDailyReportInfo()
		{
			return new LastDailyReportInfo { NoLastDailyReceipt = receipts, NoLastZRep = lastZ, DateTimeLastFiscRec = lastFiscal, NoEJ = 1 };
		}

		public void PrintText(string text, FPTextAlign align)
		{
			string line = text.Length > 32 ? text.Substring(0, 32) : text;
			if (align == FPTextAlign.Right) line = line.PadLeft(32);
			if (align == FPTextAlign.Center) line = line.PadLeft((32 + line.Length) / 2);
			Print(line.PadRight(32));
		}

		public void PaperFeed()
		{
			Print("[FEED]");
		}

		public void PaperCut()
		{
			Print("[CUT]");
		}

		public void PrintLogo()
		{
			Print("[LOGO]");
		}

		public void PrintBMP(string path)
		{
			byte[] bmp = File.ReadAllBytes(path);
			if (bmp.Length < 26 || bmp[0] != 'B' || bmp[1] != 'M')
			{
				throw new FPException(7, "Not a BMP file");
			}
			Print("[BMP " + BitConverter.ToInt32(bmp, 18) + "x" + BitConverter.ToInt32(bmp, 22) + "]");
		}

		public void TSendServIntervention(int a, int b, char c, string d, string name)
		{
			operatorName = name;
		}

		public bool CheckIfGMP3CouplingIsReqiered()
		{
			return keys == null;
		}

		public void DoGMP3Coupling()
		{
			Random random = new Random();
			keys = new byte[][] { new byte[16], new byte[16] };
			random.NextBytes(keys[0]);
			random.NextBytes(keys[1]);
		}

		public byte[][] TGetKeys()
		{
			if (keys == null)
			{
				throw new FPException(3, "Not coupled");
			}
			return keys;
		}

		public void SendMsg(string text)
		{
			Port().WriteLine(text);
		}

		public void Dispose()
		{
			if (port != null)
			{
				port.Close();
				port = null;
			}
		}
	}
}
