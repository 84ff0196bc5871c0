/*
 * Exposes a set of PID_ methods that drive a Tremol fiscal printer and a Bank object over one TCP
 * connection. The constructor initialises the bank, starts a five-minute timer and a TCP server on
 * port 59000. When a device connects, ecr_connected wraps the socket in one stream that the
 * printer object and the bank share. It then runs GMP3 coupling, fetches the bank keys and sends
 * the operator name. Most PID_ methods restart the bank timer, call the printer, and turn any
 * failure into a plain Exception whose message joins an error code, or the base exception, and the
 * original message with a semicolon. A sale runs open, sell, discount, pay (direct or through the
 * bank), then close; bank receipts buffered during payment go back to the printer around closing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using Tremol;

namespace ParkApp_demo
{
    /// <summary>
    /// A plain class rather than a window: the constructor does all setup, so creating an instance
    /// opens the listening socket at once.
    /// </summary>
    public class FormMain
    {
		
        /// <summary>
        /// Static, so every instance shares one printer object; ecr_connected swaps its port on
        /// each connection and recreates it only if it has been set to null.
        /// </summary>
        public static Tremol.FP fp = new Tremol.FP();

		private delegate void VoidDlg();


		/// <summary>
		/// Listens for the incoming device connection until PID_Exit stops it.
		/// </summary>
		private Serv.FPTcpServ tcpServ;
		/// <summary>
		/// Becomes true only after ecr_connected finishes coupling, the key fetch and the operator
		/// message; PID_Exit clears it.
		/// </summary>
		private bool ecr_is_connected = false;
		/// <summary>
		/// Holds the last number read by PID_Get_Unique_Number, including null when the printer
		/// returned none.
		/// </summary>
		private string unq_rcp_num;
		/// <summary>
		/// Restarted by timerBankReset on most printer calls, so its five-minute period always
		/// counts from the latest activity.
		/// </summary>
		private System.Timers.Timer timerBank;

		
		/// <summary>
		/// Both services are fetched from the bank only after a successful connection and stay null
		/// before that.
		/// </summary>
		private BankComm.LCD_Service lcd_serv;
		private BankComm.Article_Service art_serv;

		/// <summary>
		/// Unique receipt numbers. Opening a receipt or an invoice removes its number, and
		/// List.Remove ignores absent numbers, so repeating a removal does nothing.
		/// </summary>
		private static class UNums
		{
			/// <summary>
			/// Duplicates are kept, and Remove drops only the first match, so a number added twice
			/// needs two removals.
			/// </summary>
			public static void AddNew(string s)
			{
				nums.Add(s);
			}

			public static void DeleteAll()
			{
				nums.Clear();
			}

			internal static bool IsEmpty()
			{
				return nums.Count == 0;
			}

			internal static void ShowAll()
			{
				// An empty list shows an empty message box.
				MessageBox.Show(string.Join("\n\r", nums.ToArray()));
			}

			internal static void Remove(string urn)
			{
				nums.Remove(urn);
			}

			static List<string> nums = new List<string>();
		}


		//==================================================================
		private static Bank bank = null;
		/// <summary>
		/// Operator name. ecr_connected sends it on a fresh connection even when it is empty, while
		/// PID_Set_User sends only non-empty names.
		/// </summary>
		private string gl_user_name = "";
		/// <summary>
		/// Set true after a successful connection handshake and false when the setup throws;
		/// callers can overwrite it through PID_Set_Status.
		/// </summary>
		private bool gl_status = false;
		/// <summary>
		/// Cached receipt subtotal. It is zeroed when a receipt or invoice opens and re-read from
		/// the printer after each sale or global discount; payments leave it unchanged.
		/// </summary>
		private decimal gl_total_amount = 0;
		/// <summary>
		/// Factory number, read lazily by fb_bank_pay and reused once it is non-empty.
		/// </summary>
		private string ser_num = "";


		//==================================================================
		private System.Text.Encoding enc_art = new System.Text.UTF8Encoding(true);
		public FormMain()
        {
			FormMain_Load();
		}
		//==================================================================
		private void FormMain_Load()
		{

			// The bank must exist before the listener starts, because ecr_connected uses it on the
			// very first connection.
			bank = new Bank();
			bank.Init();
			timerBank = new System.Timers.Timer();
			// 300000 ms is five minutes.
			timerBank.Interval = 300000;
			timerBank.Enabled = true;
			//------------------------------
			try
			{
				// Failures to start the listener or attach the handler are shown in a message box
				// rather than thrown, so construction still completes.
				tcpServ = new Serv.FPTcpServ();
				int port = 59000;
				tcpServ.Start(port);
				tcpServ.Connected += ecr_connected;
			} catch (Exception ex) {
				Err(ex);
			}
			
		}
		//==================================================================

		//==================================================================
		public void PID_Timer_Reset()
		{
			// Public entry point for callers that need to restart the bank timer without a printer
			// call.
			this.timerBankReset();
		}
		//==================================================================
		private void ecr_connected(object sender, System.Net.Sockets.Socket cs)
		{
			// On a reconnect the bank is notified first. Once the new port is attached, the method
			// ends at ReconnectEnd and skips coupling, the key fetch and the operator message.
			if (bank.ReconnectExpected)
			{
				bank.ReconnectStart();
			}

			// fp is rebuilt only when null; otherwise the existing printer object keeps its state
			// and just receives the new port.
			if(fp == null)
			{
				fp = new Tremol.FP();
				
			}
			// The printer and the bank share this single stream, so both use the same socket and
			// the same 15000 ms read and write timeouts.
			Serv.TCP_Serial com = new Serv.TCP_Serial(cs);
			com.ReadTimeout = 15000;
			com.WriteTimeout = 15000;
			fp.port = com;
			//---------
			bank.SetPort(com);
			if (bank.Reconnecting)
			{
				bank.ReconnectEnd();
				return;
			}
			//--------
			try
			{
				Thread.Sleep(500);
				// Each handler is removed before it is added, so repeated connections never
				// subscribe it twice. Without the removal, every reconnect would add another key
				// fetch on KeyExpired.
				bank.KeyExpired -= get_bank_comm_keys;
				bank.RemoveDockingAllowed -= remove_docking_allowed;
				bank.KeyExpired += get_bank_comm_keys;
				bank.RemoveDockingAllowed += remove_docking_allowed;
				// Order matters. Coupling runs with GMP3_Force off, the keys are then read with it
				// forced on, and only after both succeed is fp switched to GMP3 mode.
				this.gmp3_couple();
				this.get_bank_comm_keys();
				lcd_serv = bank.GetLCD_Service();
				art_serv = bank.GetArticle_Service();
				fp.GMP3 = true;
				fp.GMP3_Force = true;
			}
			catch
			{
				// Any setup failure clears the status flag and propagates the original exception
				// to whatever raised Connected.
				this.gl_status = false;
				throw;
			}
			this.gl_status = true;
			//
			try
			{
				// On the first connection this sends whatever name PID_Set_User stored earlier, or
				// an empty one.
				fp.TSendServIntervention(5, 3, '0', "00", gl_user_name);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			ecr_is_connected = true;
			

		}

		/// <summary>
		/// Subscribed to RemoveDockingAllowed but ignores the flag.
		/// </summary>
		private void remove_docking_allowed(bool allowed)
		{
		}

		/// <summary>
		/// Reads keys from the printer and passes them to the bank. It runs once on connect and
		/// again each time the bank raises KeyExpired. GMP3_Force is forced on only for the read,
		/// and the finally block restores the previous value even when the read fails.
		/// </summary>
		private void get_bank_comm_keys()
		{
			bool saved_gmp3_force = fp.GMP3_Force;
			try
			{
				fp.GMP3_Force = true;
				bank.SetKeys(fp.TGetKeys());
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			finally
			{
				fp.GMP3_Force = saved_gmp3_force;

			}
		}

		/// <summary>
		/// Turns GMP3_Force off while asking whether coupling is needed and performing it, then
		/// restores the previous flag in finally.
		/// </summary>
		private void gmp3_couple()
		{
			bool saved_gmp3_force = fp.GMP3_Force;
			try
			{
				fp.GMP3_Force = false;
				if (fp.CheckIfGMP3CouplingIsReqiered())
				{
					fp.DoGMP3Coupling();
				}

			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			finally
			{
				fp.GMP3_Force = saved_gmp3_force;
			}
		}

		private void timer_bank_tick(object sender, EventArgs e)
		{
			
		}


		//==================================================================
		public bool PID_Get_Status()
		{
			return gl_status;
		}
		//==================================================================
		public void PID_Set_Status(bool p_status)
		{
			gl_status = p_status;
		}
		//==================================================================
		public decimal PID_Get_Total_Amount()
		{
			return gl_total_amount;
		}
		//==================================================================
		public void PID_Set_Total_Amount(decimal p_amount)
		{
			gl_total_amount = p_amount;
		}
		//==================================================================
		public string PID_Get_Version()
		{
			this.timerBankReset();
			try
			{
				return fp.GetVersion();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
		}
		//==================================================================
		public decimal PID_Get_SubTotal()
		{
			this.timerBankReset();
			try
			{
				return fp.TSubtotal(false, true, 0,false);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}

		}
		//==================================================================
		public String PID_Get_Unique_Number()
		{
			// Unlike most PID_ methods, this does not restart the bank timer. A null number from
			// the printer is returned as an empty string, but the field keeps the null.
			try
			{
				unq_rcp_num = fp.TGetUniqueReceiptNumber();
				if(unq_rcp_num == null)
				{
					return "";
				}
				return(unq_rcp_num);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}

		}
		//==================================================================


		//==================================================================
		public bool PID_Get_Port_Open()
		{
			// Returns false instead of throwing when no port has been attached yet.
			return (fp.port != null && fp.port.IsOpen);

		}
		//==================================================================
		public string PID_Get_Current_ZReport_Info()
		{
			this.timerBankReset();
			Tremol.FP.ZRepData zrep_data = null;
			try
			{
				zrep_data = new Tremol.FP.ZRepData(fp);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			if (zrep_data != null)
			{
				// Returns the ZRepData text form as it is.
				return zrep_data.ToString();
			}
			return "";
		}
		//==================================================================
		public string PID_Open_Receipt(bool p_spool, string p_unique_number)
		{
			this.timerBankReset();
			// The total is cleared before opening, so a stale amount from the previous receipt is
			// never reported.
			PID_Set_Total_Amount(0);
			try
			{
				fp.TOpenReceipt(Tremol.FP.SaleType.Sales, false, p_spool, null, p_unique_number);
				// The number leaves UNums only after the printer accepted the open; if
				// TOpenReceipt throws, it stays listed.
				UNums.Remove(p_unique_number);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}

			return "";
		}
		//==================================================================
		public string PID_Open_Invoice(
			bool p_demo,
			string p_no_inv,
			decimal p_total,
			decimal p_total_VAT,
			char p_type_invoice,
			char p_type_inv_rec,
			char p_type_client_no,
			string p_client_no,
			string p_unique_number
		)
		{
			this.timerBankReset();
			PID_Set_Total_Amount(0);

			Tremol.FP.InvInfo info = new Tremol.FP.InvInfo();
			info.invNum = p_no_inv;
			// The invoice date comes from the local clock at the moment of the call.
			info.inv_date = System.DateTime.Now;
			info.clientIdNum = p_client_no;
			info.typeFatura = p_type_invoice;
			info.typeInvRec = p_type_inv_rec;
			info.typeClientIdNum = p_type_client_no;
			
			try
			{	
				// Invoices always pass true for the spool argument, whereas PID_Open_Receipt lets
				// the caller choose.
				fp.TOpenReceipt(Tremol.FP.SaleType.Invoice, p_demo, true, info, p_unique_number);
				UNums.Remove(p_unique_number);

			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}

			return "";
		}

		public void PID_Remove_Unique_Number(String p_unique_number)
		{
			UNums.Remove(p_unique_number);
		}
		//==================================================================
		public void PID_Cancel_Receipt()
		{
			this.timerBankReset();
			try
			{
				fp.CancelFiscalReceipt();
				// With the bank enabled, buffered bank receipts are printed after the cancel. A
				// print failure is swallowed so that the buffer is still cleared.
				if(Param.UseBank)
				{
					try
					{
						bank.RcpsPrint();
					}catch { }
					bank.RcpsClearBuf();
				}
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public void PID_Close_Receipt()
		{
			this.timerBankReset();
			try
			{
				// Buffered bank receipts are queued before closing, and the receipt is closed only
				// if a fiscal or non-fiscal one is open. Afterwards the printer is forced to print
				// the queued receipts, and finally the buffer is cleared whether or not any step
				// failed. An error from the status check arrives here already wrapped and is
				// wrapped a second time.
				if (bank.RcpsBufCount > 0)
				{
					bank.RcpsSendForLaterPrinting();
				}
				if (PID_Get_Receipt_Open())
				{
					fp.CloseFiscalReceipt();
				}

				if (bank.RcpsBufCount > 0)
				{
					fp.TForcePrintBankSellerRcps();
				}
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			finally
			{
				bank.RcpsClearBuf();
			}

			
		}
		//==================================================================
		public bool PID_Payment(int p_payment_type ,decimal p_amount)
		{
			this.timerBankReset();

			try
			{
				
				// Only codes 0, 1, 2 and 11 are forwarded, each as the pay type with the same
				// number. Any other code sends nothing and still returns true.
				if (p_payment_type == 0)
				{
					fp.TPayment(new Tremol.FP.TPayType() { Number = 0 }, p_amount, false);
				}
				else if (p_payment_type == 1)
				{
					fp.TPayment(new Tremol.FP.TPayType() { Number = 1 }, p_amount, false);
				}
				else if (p_payment_type == 2)
				{
					fp.TPayment(new Tremol.FP.TPayType() { Number = 2 }, p_amount, false);
				}
				else if (p_payment_type == 11)
				{
					fp.TPayment(new Tremol.FP.TPayType() { Number = 11 }, p_amount, false);
				}
				return true;
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}

		}
		//==================================================================
		public void PID_Open_PrePay_Receipt(bool p_spool, decimal p_amount, string p_user_ID, char p_type_user_ID, string p_user_name, string p_user_address)
		{
			// Unlike the other open methods, this keeps the cached total, does not restart the
			// timer, and passes null as the unique number.
			try
			{
				Tremol.FP.AdvanceInfo info = new Tremol.FP.AdvanceInfo();
				info.amount = p_amount;
				info.clientID = p_user_ID;
				info.type = p_type_user_ID;
				info.name = p_user_name;
				info.address = p_user_address;
				fp.TOpenReceipt(Tremol.FP.SaleType.Advance, false, p_spool, info, null);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
		}
		//==================================================================
		public bool PID_Sale_Prd(string p_prd_name, string p_group, int p_id, string p_unit, decimal p_price, decimal p_quantity, decimal p_discount)
		{
			this.timerBankReset();
			try
				{
					// The discount applies to the last sale and is sent negated, so a p_discount
					// of 10 goes out as -10, with the same flags PID_Global_Discount uses for a
					// rate.
					fp.TSellItem(new Tremol.FP.Article(p_prd_name, p_group, p_id, p_unit), p_price, p_quantity);

					if (p_discount > 0)
					{
						fp.TDiscountAddition(Tremol.FP.DiscAddType.LastSale, "", -p_discount, true, true);
					}

					// The total is re-read after the discount, so it already includes it.
					PID_Set_Total_Amount(fp.TSubtotal(false, true));
					return true;
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
			
		}

		//==================================================================
		public void PID_Bank_Menu()
		{
			try
			{
				// Does not restart the bank timer.
				bank.ShowAndWaitRcpsAndPrint();

			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public bool PID_Free_Text(string p_text, int p_align_type)
		{
			this.timerBankReset();
			try
				{
					// Codes 0, 1 and 2 map to left, right and centre. Any other code prints
					// nothing and still returns true.
					if (p_align_type == 0)
					{
						fp.PrintText(p_text, Tremol.FPTextAlign.Left);
					}
					else if (p_align_type == 1)
					{
						fp.PrintText(p_text, Tremol.FPTextAlign.Right);
					}
					else if (p_align_type == 2)
					{
						fp.PrintText(p_text, Tremol.FPTextAlign.Center);
					}
					return true;
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
			
		}
		//==================================================================
		public void PID_Print_Last_Document()
		{
			this.timerBankReset();
			try
			{
				fp.PrintDuplicate();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public void PID_Feed_Paper()
		{
			this.timerBankReset();
			try
			{
				fp.PaperFeed();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public bool PID_Global_Discount(decimal p_rate, decimal p_amount, string p_discount_text)
		{
			this.timerBankReset();

			try
				{
					// A positive rate takes precedence; otherwise p_amount is used. Both are
					// negated: a rate of 5 is sent as -5 with the fourth flag true, and an amount
					// of 2.50 as -2.50 with it false. With both at zero, a zero discount is still
					// sent.
					if (p_rate > 0)
					{
						fp.TDiscountAddition(Tremol.FP.DiscAddType.Subtotal, p_discount_text, -p_rate, true, true);
					}
					else 
					{
						fp.TDiscountAddition(Tremol.FP.DiscAddType.Subtotal, p_discount_text, -p_amount, false, true);
					}
					PID_Set_Total_Amount(fp.TSubtotal(false, true));
					return true;
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
		
		}
		//==================================================================
		public void PID_Print_Logo()
		{
			this.timerBankReset();
			try
			{
				fp.PrintLogo();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public bool PID_Sub_Total()
		{
			this.timerBankReset();
			try
				{
					// Passes true as the first argument, where the subtotal queries elsewhere pass
					// false.
					fp.TSubtotal(true, true);
					return true;
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
			
		}
		//==================================================================
		public void PID_Report_X()
		{
			this.timerBankReset();
			try
			{
				fp.ReportDaily(false);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public void PID_Report_Z()
		{
			this.timerBankReset();
			try
			{
				fp.ReportDaily2();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public string PID_Direct_Command(string p_command)
		{
			this.timerBankReset();
			try
			{
				// Passes the raw command as the single argument to a "{0}" template and returns
				// the printer's string reply.
				return fp.SendCommandGetString("{0}", p_command);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public string PID_Get_Ticket_Info()
		{
			this.timerBankReset();
			try{
				Tremol.FP.LastDailyReportInfo info_r = fp.GetLastDailyReportInfo();
				// Joins three fields with semicolons; for example, last receipt 41 and last Z
				// report 7 give "41;7;" followed by the date text.
				return (info_r.NoLastDailyReceipt + ";" + info_r.NoLastZRep + ";" + info_r.DateTimeLastFiscRec);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
		}
		//==================================================================
		public void PID_Cut_Paper()
		{
			this.timerBankReset();
			try
			{
				fp.PaperCut();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public DateTime PID_Get_DateTime()
		{
			this.timerBankReset();
			try
			{
				return fp.GetDateTime();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		

		}
		//==================================================================
		public int PID_Get_Decimal_Point()
		{
			this.timerBankReset();
			try
			{
				return fp.GetDecimalPoint();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public string PID_Get_Tax_Number()
		{
			this.timerBankReset();
			try
			{
				return fp.GetTaxNumber();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public string PID_Get_Mf_Number()
		{
			this.timerBankReset();
			try
			{
				return fp.GetFactoryNumber();
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public bool PID_Get_Receipt_Open()
		{
			this.timerBankReset();
			try
			{
				Tremol.FP.Status status = fp.GetStatus();
				// True when either a fiscal or a non-fiscal receipt is open; PID_Close_Receipt
				// relies on this to decide whether to close.
				if (status.OpenFiscalReceipt)
				{
					return true;
				}
				else
				{
					if (status.OpenNonFiscalReceipt)
					{
						return true;
					}

					return false;
				}
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================
		public void PID_Set_User(string p_user_name)
		{
			this.timerBankReset();
			try
			{
				// The name is stored before sending, so it is kept even when the send fails, and a
				// later fresh connection sends it again.
				gl_user_name = p_user_name;
				if (gl_user_name != "")
				{
					fp.TSendServIntervention(5, 3, '0', "00", gl_user_name);
				}
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
		}
		//==================================================================
		public bool PID_BankPay(decimal p_amount)

		{
			bool res;
			// The bank timer is off for the whole payment, and finally turns it back on even when
			// the payment throws.
			bank.TimerBankEnabled = false;

 			try
			{
				res = fb_bank_pay(p_amount);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			finally
			{
				bank.TimerBankEnabled = true;
			}
			return res;
		}


		/// <summary>
		/// Checks the amount against the printer subtotal, gathers receipt counters, and asks the
		/// bank to pay. On success it records the payment on the printer and closes the receipt
		/// once nothing remains due. It returns false for a zero amount, a subtotal of zero or
		/// less, or a bank result other than 0.
		/// </summary>
		bool fb_bank_pay(decimal? p_amount)
		{
			
			// Null means pay the whole subtotal; zero is rejected before the printer is queried.
			if (p_amount != null && p_amount == 0) return false;
			decimal sbt = fp.TSubtotal(false, 0);
			if (sbt <= 0) return false;
			// The amount is capped at the subtotal: 30 against a subtotal of 25.40 pays 25.40.
			if (p_amount != null && p_amount > sbt)
			{
				p_amount = sbt;
			}
			uint rnum_next = 0, zrep_next = 0, EJnum = 0;
			// Read once; a failure leaves it empty, and the read is retried on the next payment.
			if (String.IsNullOrEmpty(ser_num))
			{
				try
				{
					ser_num = fp.GetFactoryNumber();
				}
				catch { }
			}

			try
			{

				// The next numbers are last plus one, so last receipt 41 and last Z report 7 give
				// 42 and 8. If the query fails, all three counters stay 0 and are still sent to
				// the bank.
				var lastInfo = fp.GetLastDailyReportInfo();
				rnum_next = (uint)(lastInfo.NoLastDailyReceipt + 1);
				zrep_next = (uint)(lastInfo.NoLastZRep + 1);
				EJnum = (uint)lastInfo.NoEJ;

			}
			catch { }
			// Rounds to two decimals by formatting and re-parsing in the current culture, for
			// example 12.346 becomes 12.35.
			decimal amount_to_pay = p_amount == null ? sbt : decimal.Parse(p_amount.Value.ToString("0.00"));
			int ret = -1;

			try
			{
				// Bank errors are shown in a message box, not rethrown, and only a result of 0
				// counts as success. If Pay returned 0 but SaleRcpReq throws, ret is already 0 and
				// the printer payment still goes ahead.
				ret = bank.Pay(amount_to_pay, zrep_next, rnum_next, EJnum, ser_num, DateTime.Now);
				bank.SaleRcpReq();
			}
			catch (Exception ex)
			{
				System.Threading.Thread.Sleep(100);
				Err(ex.Message);
			}
			if (ret == 0)
			{

				try
				{
					// Recorded as pay type 1 for the rounded amount. A printer failure here
					// propagates even though bank.Pay already returned 0.
					fp.TPayment(new Tremol.FP.TPayType() { Number = 1 }, amount_to_pay, false);
				}
				catch (Tremol.FPException)
				{
					throw;
				}
				// The receipt is closed automatically only when the subtotal reaches zero; a
				// partial bank payment leaves it open for more payments.
				if (fp.TSubtotal(false, 0) == 0)
				{
					if (bank.RcpsBufCount > 0)
					{
						bank.RcpsSendForLaterPrinting();
					}
					try
					{
						fp.CloseFiscalReceipt();
						if (bank.RcpsBufCount > 0)
						{
							fp.TForcePrintBankSellerRcps();
						}
					}
					finally
					{
						// Cleared even when closing fails, so stale bank receipts never carry over
						// to the next sale.
						bank.RcpsClearBuf();
					}


				}

				return true;
			}
			else
			{
				return false;
			}
		}
		
		//==================================================================
		

		//==================================================================
		public void PID_Exit2()
		{
			// Disposes the printer only. It does not send the exit message, disable the timer or
			// stop the listener as PID_Exit does, and fp keeps its reference.
			if (fp != null)
			{
				try
				{
					fp.Dispose();
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
			}

		}
		public  void PID_Exit()
		{
			// Sends the exit message and disposes the printer. The finally block then disables the
			// timer and stops the listener even if the printer step threw. An exception thrown
			// while stopping replaces any earlier printer exception.
			ecr_is_connected = false;
			try
			{
				if (fp != null)
				{
					try
					{
						fp.SendMsg("exit");
						fp.Dispose();
					}
					catch (Tremol.FPException fiscExc)
					{
						throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
					}
					catch (Exception exc)
					{
						throw new Exception(exc.GetBaseException() + ";" + exc.Message);
					}
				}
			}
			finally
			{
				if(timerBank!=null)
				{
					timerBank.Enabled = false;
					timerBank.Dispose();
				}
				try
				{
					tcpServ.Stop();
					System.Threading.Thread.Sleep(100);
				}
				catch (Tremol.FPException fiscExc)
				{
					throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
				}
				catch (Exception exc)
				{
					throw new Exception(exc.GetBaseException() + ";" + exc.Message);
				}
			}
		}

		//==================================================================
	
		public void PID_Print_BMP(string p_path)
		{
			this.timerBankReset();

			try
			{
				fp.PrintBMP(p_path);
			}
			catch (Tremol.FPException fiscExc)
			{
				throw new Exception(fiscExc.ErrorCode + ";" + fiscExc.Message);
			}
			catch (Exception exc)
			{
				throw new Exception(exc.GetBaseException() + ";" + exc.Message);
			}
			
		}
		//==================================================================

		private decimal str2dec(string s)
		{
			// Accepts a comma or a dot as decimal separator whatever the culture, so "12,50" and
			// "12.50" both give 12.50.
			return decimal.Parse(s.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
		}
		//==================================================================
		private void Err(Exception ex)
		{
			Err(ex.Message);
		}

		private void Err(String err)
		{
			// The message box is modal and blocks the calling thread until it is dismissed.
			MessageBox.Show(err, @"Err",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button1);
		}
		private void Info(String txt)
		{
			MessageBox.Show(txt, @"Info",
			MessageBoxButtons.OK, MessageBoxIcon.None,
			MessageBoxDefaultButton.Button1);
		}
		/// <summary>
		/// Turning Enabled off and on restarts the countdown from the full interval. Any exception
		/// from the toggle is ignored, so a disposed timer does not fail the caller.
		/// </summary>
		private void timerBankReset()
		{
			if (timerBank != null)
			{
				try
				{
					timerBank.Enabled = false;
					timerBank.Enabled = true;
				}
				catch
				{

				}
			}
		}
		
		private void timerBankDisable()
		{
			if (timerBank != null)
			{
				timerBank.Enabled = false;
			}
		}



		/// <summary>
		/// These handlers report every failure through Err instead of throwing, including lcd_serv
		/// still being null before a connection.
		/// </summary>
		void butLCD_ON_Click(object sender, EventArgs e)
		{
			try
			{
				lcd_serv.LCD_ON();
			}
			catch (Exception ex)
			{
				Err(ex);
			}
		}
		void butLCD_OFF_Click(object sender, EventArgs e)
		{
			try
			{
				lcd_serv.LCD_OFF();
			}
			catch (Exception ex)
			{
				Err(ex);
			}
		}

		void butLCD_CLEAR_Click(object sender, EventArgs e)
		{
			try
			{
				lcd_serv.LCD_CLEAR();
			}
			catch (Exception ex)
			{
				Err(ex);
			}
		}

		void butLCD_WRITE_Click(object sender, EventArgs e)
		{
			try
			{
				lcd_serv.LCD_WRITE("");
			}
			catch (Exception ex)
			{
				Err(ex);
			}
		}



		/// <summary>
		/// Pads on the left, then cuts to len from the start: ("7", 3, '0') gives "007" and
		/// ("12345", 3, ' ') gives "123".
		/// </summary>
		static string fix_lenLeft(string text, int len, char padding)
		{
			return text.PadLeft(len,padding).Substring(0, len);
		}
		/// <summary>
		/// Pads on the right, then cuts to len: ("7", 3, ' ') gives "7  ", and longer text keeps
		/// its first len characters.
		/// </summary>
		static string fix_lenRight(string text, int len, char padding)
		{
			return text.PadRight(len, padding).Substring(0, len);
		}
		
	}
}
