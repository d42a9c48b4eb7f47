/*
 * Probes each port that combits.getpossibles reports, printing initialiseComm's result and loader
 * version, then prints getcommport(2) and a plain initialiseComm on getcommport(1).
 */
using System;
using System.IO.Ports;

namespace UpgradeFirmware {
	internal class Program {
		static void Main() {
			string[] ports = combits.getpossibles();
			if (ports == null) {
				Console.WriteLine("No board found");
				return;
			}
			foreach (string port in ports) {
				// The array is padded with nulls after the found ports, so the first null ends the
				// list.
				if (port == null)
					break;
				string version = "";
				int result = combits.initialiseComm(port, new SerialPort(), 1, ref version);
				Console.WriteLine(port + ": " + result + ", loader " + version);
			}
			Console.WriteLine("getcommport(2): " + combits.getcommport(2));
			Console.WriteLine("initialiseComm(getcommport(1), sp, 2): " + combits.initialiseComm(combits.getcommport(1), new SerialPort(), 2));
		}
	}
}
