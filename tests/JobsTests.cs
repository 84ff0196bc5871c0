/*
 * Runs xUnit tests of FormMain against the Ecr helper and the stub printer and bank. Each PID_
 * call is checked by the lines the ECR receives and by the values or errors it returns. Parallel
 * runs are off because every test uses the same TCP port and the shared static FormMain.fp.
 * Failures are matched by message prefix, the stub printer's error code followed by ';'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ParkApp_demo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class JobsTests
	{
		/// <summary>
		/// Assert.Throws checks the exact type, so FormMain must throw a plain Exception; a derived
		/// one fails the test.
		/// </summary>
		private static string Error(Action call)
		{
			return Assert.Throws<Exception>(call).Message;
		}

		private static void Sell(FormMain form, decimal price)
		{
			// Leaves a fiscal receipt open with one unpaid item of quantity 1 at the given price.
			form.PID_Open_Receipt(false, "U-0");
			form.PID_Sale_Prd("Parking", "A", 1, "h", price, 1, 0);
		}

		[Fact]
		public void The_ecr_connects_and_a_second_connection_takes_over()
		{
			using (Ecr ecr = new Ecr())
			{
				Assert.False(ecr.Form.PID_Get_Status());
				ecr.Connect();
				Assert.True(ecr.Form.PID_Get_Status());
				Assert.True(ecr.Form.PID_Get_Port_Open());
				Tremol.FP fp = FormMain.fp;
				Serv.TCP_Serial first = fp.port;
				ecr.Clients[0].Close();
				ecr.Join();
				// Closing the first client and joining again must make the server replace fp.port
				// with the new connection.
				Assert.True(Ecr.Until(() => fp.port != first));
				ecr.Answer = q => q == "BANK MENU" ? "SLIP 7" : "V2";
				Assert.Equal("V2", ecr.Form.PID_Get_Version());
				ecr.Form.PID_Bank_Menu();
				// Only the second connection is open, so the slip answered to BANK MENU comes back
				// over it.
				Assert.True(ecr.Saw("SLIP 7"));
			}
		}

		[Fact]
		public void A_receipt_sells_discounts_pays_closes_and_prints_again()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				ecr.Answer = q => "U-1";
				Assert.Equal("U-1", form.PID_Get_Unique_Number());
				form.PID_Open_Receipt(false, "U-1");
				Assert.True(form.PID_Get_Receipt_Open());
				Assert.True(form.PID_Sale_Prd("Parking", "A", 1, "h", 2.50m, 2, 0));
				Assert.Equal(5.00m, form.PID_Get_Total_Amount());
				form.PID_Sale_Prd("Night", "A", 2, "h", 10, 1, 10);
				// 10 × 1 less the 10 % last-sale discount of 1.00 adds 9.00: 5.00 + 9.00 = 14.00.
				Assert.Equal(14.00m, form.PID_Get_Total_Amount());
				form.PID_Global_Discount(10, 0, "Rate");
				form.PID_Global_Discount(0, 0.60m, "Amount");
				// 10 % of 14.00 is 1.40, and 0.60 more comes off: 14.00 - 1.40 - 0.60 = 12.00.
				Assert.Equal(12.00m, form.PID_Get_SubTotal());
				Assert.Equal(12.00m, form.PID_Get_Total_Amount());
				form.PID_Sub_Total();
				form.PID_Payment(0, 20);
				form.PID_Close_Receipt();
				Assert.False(form.PID_Get_Receipt_Open());
				// The last-sale discount has no text, hence the two spaces; 20.00 paid against
				// 12.00 gives CHANGE 8.00.
				foreach (string line in new[] { "SALES U-1", "Parking 2 h x 2.50 = 5.00", "DISCOUNT  -1.00", "DISCOUNT Rate -1.40", "DISCOUNT Amount -0.60", "SUBTOTAL 12.00", "PAYMENT 0 20.00", "CHANGE 8.00", "TOTAL 12.00" })
				{
					Assert.True(ecr.Saw(line), line);
				}
				form.PID_Print_Last_Document();
				// The duplicate resends the closed receipt's lines, so its total is seen twice.
				Assert.True(ecr.Saw("TOTAL 12.00", 2));
			}
		}

		[Fact]
		public void A_demo_invoice_is_not_counted_and_an_advance_is_due_in_full()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				// The info reads 'number;receipts;total'; field 1 counts fiscal receipts since the
				// last Z report.
				Func<string> receipts = () => form.PID_Get_Current_ZReport_Info().Split(';')[1];
				string before = receipts();
				form.PID_Open_Invoice(true, "INV-9", 10, 2, 'F', 'R', 'T', "123", "U-2");
				form.PID_Sale_Prd("Month", "A", 3, "pc", 10, 1, 0);
				form.PID_Payment(1, 10);
				form.PID_Close_Receipt();
				Assert.True(ecr.Saw("NON-FISCAL INVOICE U-2"));
				// The demo flag makes the invoice non-fiscal, so the count does not move.
				Assert.Equal(before, receipts());
				form.PID_Open_PrePay_Receipt(false, 30, "ID7", 'T', "Ana", "Main St");
				// An advance receipt is due its full amount with nothing sold.
				Assert.Equal(30m, form.PID_Get_SubTotal());
				form.PID_Payment(0, 30);
				form.PID_Close_Receipt();
				Assert.Equal(int.Parse(before) + 1, int.Parse(receipts()));
			}
		}

		[Fact]
		public void A_cancelled_receipt_is_printed_and_not_counted()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				string day = form.PID_Get_Current_ZReport_Info();
				form.PID_Open_Receipt(true, "U-3");
				form.PID_Sale_Prd("Parking", "A", 1, "h", 3, 1, 0);
				form.PID_Cancel_Receipt();
				Assert.False(form.PID_Get_Receipt_Open());
				Assert.True(ecr.Saw("Parking 1 h x 3.00 = 3.00"));
				Assert.True(ecr.Saw("CANCELLED"));
				// Cancelling leaves the day's number, count and total as they were.
				Assert.Equal(day, form.PID_Get_Current_ZReport_Info());
			}
		}

		[Fact]
		public void A_bank_payment_declined_then_with_expired_keys_then_approved_then_refused_by_the_printer()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				// One answer per PAY question: a decline, then an expired key that makes the bank
				// ask again, then approval; the empty queue later shows exactly one extra
				// question.
				Queue<string> answers = new Queue<string>(new[] { "51", "KEY EXPIRED", "0" });
				string asked = null;
				ecr.Answer = q =>
				{
					if (!q.StartsWith("PAY")) return "SN-1";
					asked = q;
					return answers.Dequeue();
				};
				string[] day = form.PID_Get_Current_ZReport_Info().Split(';');
				Sell(form, 10);
				form.PID_Payment(0, 4);
				Assert.False(form.PID_BankPay(6));
				Assert.True(form.PID_Get_Receipt_Open());
				// The question carries the amount, the current Z report number, the next receipt
				// number, 1, and the serial that the ECR gave to the other questions.
				Assert.StartsWith("PAY 6.00 " + day[0] + " " + (int.Parse(day[1]) + 1) + " 1 SN-1 ", asked);
				Assert.True(form.PID_BankPay(6));
				Assert.Empty(answers);
				Assert.False(form.PID_Get_Receipt_Open());
				// The approved 6.00 is paid as type 1, and both bank slips go to the ECR for later
				// printing.
				foreach (string line in new[] { "PAYMENT 1 6.00", "LATER BANK SLIP CUSTOMER 6.00", "LATER BANK SLIP SELLER 6.00", "TOTAL 10.00", "PRINT BANK SLIPS" })
				{
					Assert.True(ecr.Saw(line), line);
				}
				Sell(form, 10);
				Serv.TCP_Serial port = FormMain.fp.port;
				// Without the printer's port the call must fail with code 1; the port is put back
				// so Dispose can cancel the open receipt.
				FormMain.fp.port = null;
				answers.Enqueue("0");
				Assert.StartsWith("1;", Error(() => form.PID_BankPay(4)));
				FormMain.fp.port = port;
			}
		}

		[Fact]
		public void Printing_text_logo_bitmap_and_paper()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				form.PID_Free_Text("Left", 0);
				form.PID_Free_Text("Right", 1);
				form.PID_Free_Text("Mid", 2);
				form.PID_Print_Logo();
				string bmp = Path.GetTempFileName();
				byte[] header = new byte[54];
				header[0] = (byte)'B';
				header[1] = (byte)'M';
				// Width and height are little-endian ints at offsets 18 and 22, giving [BMP 3x2].
				header[18] = 3;
				header[22] = 2;
				File.WriteAllBytes(bmp, header);
				form.PID_Print_BMP(bmp);
				form.PID_Feed_Paper();
				form.PID_Cut_Paper();
				// Text is padded to 32 columns; centring pads 'Mid' to (32 + 3) / 2 = 17
				// characters, so 14 spaces before it and 15 after.
				foreach (string line in new[] { "Left".PadRight(32), "Right".PadLeft(32), new string(' ', 14) + "Mid" + new string(' ', 15), "[LOGO]", "[BMP 3x2]", "[FEED]", "[CUT]" })
				{
					Assert.True(ecr.Saw(line), line);
				}
				File.WriteAllText(bmp, "not a bitmap");
				Assert.StartsWith("7;", Error(() => form.PID_Print_BMP(bmp)));
				File.Delete(bmp);
			}
		}

		[Fact]
		public void Reports_and_counters_follow_receipts_and_z_reports()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				// A Z report first zeroes the counters, so the figures below start from 0.
				form.PID_Report_Z();
				int z = int.Parse(form.PID_Get_Current_ZReport_Info().Split(';')[0]);
				Assert.Equal(z + ";0;0.00", form.PID_Get_Current_ZReport_Info());
				Sell(form, 7.5m);
				form.PID_Payment(0, 7.5m);
				form.PID_Close_Receipt();
				Assert.Equal(z + ";1;7.50", form.PID_Get_Current_ZReport_Info());
				// Ticket info starts with the receipts since the last Z report, that report's
				// number (z - 1) and the last fiscal receipt's date.
				Assert.StartsWith("1;" + (z - 1) + ";" + DateTime.Now.ToString("yyyy-MM-dd"), form.PID_Get_Ticket_Info());
				form.PID_Report_X();
				// An X report prints the running figures without resetting them; the Z report
				// after it prints the same, then moves to z + 1 with zero counts.
				Assert.True(ecr.Saw("X REPORT " + z + ";1;7.50"));
				form.PID_Report_Z();
				Assert.True(ecr.Saw("Z REPORT " + z + ";1;7.50"));
				Assert.Equal((z + 1) + ";0;0.00", form.PID_Get_Current_ZReport_Info());
				Assert.StartsWith("0;" + z + ";", form.PID_Get_Ticket_Info());
			}
		}

		[Fact]
		public void The_printers_data_comes_from_the_ecr()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				// DATE TIME and DECIMAL POINT get parsable replies; any other question is echoed
				// back, which shows what was asked.
				ecr.Answer = q => q == "DATE TIME" ? "2026-12-13 08:30:00" : q == "DECIMAL POINT" ? "2" : "is " + q;
				Assert.Equal("is VERSION", form.PID_Get_Version());
				Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), form.PID_Get_DateTime());
				Assert.Equal(2, form.PID_Get_Decimal_Point());
				Assert.Equal("is TAX NUMBER", form.PID_Get_Tax_Number());
				Assert.Equal("is FACTORY NUMBER", form.PID_Get_Mf_Number());
				// A direct command reaches the ECR as written.
				Assert.Equal("is 45 01", form.PID_Direct_Command("45 01"));
			}
		}

		[Fact]
		public void The_user_is_printed_on_the_next_receipt()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				ecr.Form.PID_Set_User("Ana");
				Sell(ecr.Form, 1);
				// A user set before the receipt opens is printed in its OPERATOR line.
				Assert.True(ecr.Saw("OPERATOR Ana"));
			}
		}

		[Fact]
		public void Exit_tells_the_ecr_closes_the_port_and_stops_the_server()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				ecr.Form.PID_Exit();
				Assert.True(ecr.Saw("exit"));
				Assert.False(ecr.Form.PID_Get_Port_Open());
				// With the server stopped, a new connection to its port is refused.
				Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 59000));
			}
		}

		[Fact]
		public void A_call_before_the_ecr_connects_fails_with_code_1()
		{
			using (Ecr ecr = new Ecr())
			{
				// Without Connect, both printing and asking fail with code 1.
				Assert.StartsWith("1;", Error(() => ecr.Form.PID_Open_Receipt(false, "U-4")));
				Assert.StartsWith("1;", Error(() => ecr.Form.PID_Get_Version()));
			}
		}

		[Fact]
		public void Receipt_rules_refuse_what_the_printer_refuses()
		{
			using (Ecr ecr = new Ecr().Connect())
			{
				FormMain form = ecr.Form;
				// The default Answer is an empty line, which comes back as an empty unique number.
				Assert.Equal("", form.PID_Get_Unique_Number());
				Sell(form, 5);
				Assert.StartsWith("4;", Error(() => form.PID_Open_Receipt(false, "U-5")));
				Assert.StartsWith("5;", Error(() => form.PID_Close_Receipt()));
				Assert.StartsWith("8;", Error(() => form.PID_Report_Z()));
				// A zero amount, and later a receipt already paid in full, make PID_BankPay return
				// false rather than throw.
				Assert.False(form.PID_BankPay(0));
				form.PID_Payment(0, 5);
				Assert.False(form.PID_BankPay(5));
				form.PID_Close_Receipt();
				Assert.False(form.PID_Get_Receipt_Open());
			}
		}
	}
}
