/*
 * Finds the serial port names of one USB device by reading its enumeration key under
 * HKEY_LOCAL_MACHINE, then sets up and opens a SerialPort at 115200 baud, 8 data bits, no parity
 * and one stop bit. The port name found in the registry is passed as commport to either
 * initialiseComm overload. The int overload also sends "W" and reads back a comma-separated reply.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;

namespace UpgradeFirmware {
	internal class combits {
		//****************************Functions******************/	
		public static string[] getpossibles() {
			try {
				// Only 20 slots exist, so slots past the last instance stay null, and a 21st
				// instance throws into the catch, which returns null.
				string[] strPorts = new string[20]; int nHow = -1;
				RegistryKey rKey = Registry.LocalMachine;
				RegistryKey rSubKey;

				// If the key is absent, OpenSubKey returns null, GetSubKeyNames then throws, and
				// the catch returns null.
				rSubKey = rKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012", false);
				string[] sSubKeys = rSubKey.GetSubKeyNames();
				// A key with no instances gives an empty array, so this index throws and the catch
				// returns null.
				if (sSubKeys[0] != null && sSubKeys[0] != "") {
					//read the port name of every instance
					for (int i = 0; i < sSubKeys.Length; i++) {
						string sPortName = rKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012\" + sSubKeys[i] + @"\Device Parameters", false).GetValue("PortName").ToString();
						nHow++;
						strPorts[nHow] = sPortName;
					}
					return strPorts;
				} else {
					return null;
				}
			} catch {
				//not found
				return null;
			}
		}

		public static string getcommport(int devicein) {
			//just a normal get
			try {

				RegistryKey rKey = Registry.LocalMachine;
				RegistryKey rSubKey;
				rSubKey = rKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012", false);
				string[] sSubKeys = rSubKey.GetSubKeyNames();
				if (sSubKeys[0] != null && sSubKeys[0] != "") {
					// The instance name loses its last character and devicein is appended, e.g.
					// "AB1" with devicein 3 reads instance "AB3".
					string hub = sSubKeys[0].Substring(0, sSubKeys[0].Length - 1);
					return Registry.LocalMachine
									.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012\" + hub + devicein + @"\Device Parameters", false).GetValue("PortName").ToString();
				} else {
					return "";
				}

			} catch {
				return "";
			}
		}


		/// <summary>
		/// Initialises the 232 comms;
		/// </summary>
		/// <param name="commport"></param>
		/// <param name="sport"></param>
		/// <param name="whatfor"></param>
		/// <returns></returns>
		public static bool initialiseComm(string commport, SerialPort sport, int whatfor) {
			try {
				if (sport.IsOpen)
					sport.Close();
				sport.PortName = commport;
				sport.BaudRate = 115200;
				sport.Parity = Parity.None;
				sport.DataBits = 8;
				sport.StopBits = StopBits.One;
				sport.Handshake = Handshake.None;
				sport.ParityReplace = 0;
				// With whatfor 2, DataReceived fires only once 1024 bytes are buffered; otherwise
				// it fires on every byte.
				if (whatfor == 2) {
					sport.ReceivedBytesThreshold = 1024;
				} else {
					sport.ReceivedBytesThreshold = 1;
				}
				sport.DiscardNull = true;
				sport.RtsEnable = true;
				sport.DtrEnable = true;
				sport.ReadBufferSize = 1024;
				sport.WriteBufferSize = 1024;
				sport.Open();
				return true;
			} catch (Exception ex) {
				Console.WriteLine(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Returns 0 if the port cannot be closed, configured or opened, 1 if the request write or
		/// reply read fails, and 2 otherwise.
		/// </summary>
		public static int initialiseComm(string commport, SerialPort sport, int whatfor, ref string o_sValue)
		{
            try
            {
                if (sport.IsOpen)
                {
                    sport.Close();
                }
            }
            catch
            {
                return 0;
            }

            try
			{
				sport.PortName = commport;
				sport.BaudRate = 115200;
				sport.Parity = Parity.None;
				sport.DataBits = 8;
				sport.StopBits = StopBits.One;
				sport.Handshake = Handshake.None;
				sport.ParityReplace = 0;
				if (whatfor == 2)
				{
					sport.ReceivedBytesThreshold = 1024;
				}
				else
				{
					sport.ReceivedBytesThreshold = 1;
				}
				sport.DiscardNull = true;
				sport.RtsEnable = true;
				sport.DtrEnable = true;
				sport.ReadBufferSize = 1024;
				sport.WriteBufferSize = 1024; 

				try
				{
					sport.Open();
					
				}
				catch
				{
					// An exception from Open is ignored if the port still reports open.
					if(sport.IsOpen == false)
					{
						return 0;
					}
				}


				byte[] l_bteRequest = System.Text.Encoding.ASCII.GetBytes("W");

				try
				{

					sport.ReadTimeout = 1000;
					sport.Write(l_bteRequest, 0, l_bteRequest.Length);					
					// The one-second wait lets the reply build up before a single Read, which
					// takes up to 288 bytes.
					System.Threading.Thread.Sleep(1000);
					byte[] l_bteReceivedData = new byte[288];
					int l_nRead = sport.Read(l_bteReceivedData, 0, l_bteReceivedData.Length);
					string l_sData;

					sport.DiscardInBuffer();

					l_sData = System.Text.Encoding.ASCII.GetString(l_bteReceivedData, 0, l_nRead);

					// For "X,LOADER,1.4,Y", o_sValue becomes "1.4". It is left unchanged if
					// "LOADER" is missing or is the last token.
					string[] l_sTokens = l_sData.Split(',');
					bool l_bFound = false;
					foreach (string l_sValue in l_sTokens)
					{
						if (l_bFound == true)
						{
							o_sValue = l_sValue;
							break;
						}

						else if (l_sValue.ToUpper() == "LOADER")
							l_bFound = true;
					}
					// Returns 2 whether or not "LOADER" was found.
					return 2;
				}
				catch
				{
					return 1;
				}			
				
			}
			catch
			{
				return 0;
			}			
		}
	}
}
