// Stand-in for the bank link's services on the ECR: the customer display and the articles.
namespace BankComm
{
	public class LCD_Service
	{
		private Serv.TCP_Serial port;

		public LCD_Service(Serv.TCP_Serial port)
		{
			this.port = port;
		}

		public void LCD_ON()
		{
			port.WriteLine("LCD ON");
		}

		public void LCD_OFF()
		{
			port.WriteLine("LCD OFF");
		}

		public void LCD_CLEAR()
		{
			port.WriteLine("LCD CLEAR");
		}

		public void LCD_WRITE(string text)
		{
			port.WriteLine("LCD " + text);
		}
	}

	public class Article_Service
	{
	}
}
