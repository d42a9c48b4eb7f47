/*
 * Tests combits against a python stub device, started once for every test in the "board"
 * collection, which prints its two instances' port paths and uses a throwaway Mono registry
 * folder. The tests cover port discovery from the registry, the sibling-instance lookup, the port
 * settings initialiseComm applies and the loader-version handshake with its 0, 1 and 2 results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace UpgradeFirmware {
	// stubs/device with two instances on a new registry folder, for the whole run.
	public class Board : IDisposable {
		/// <summary>
		/// Filled from the stub's first two output lines, so construction waits until both are
		/// printed.
		/// </summary>
		public readonly string[] Ports = new string[2];
		/// <summary>
		/// A random name in the temp folder gives each run a fresh registry that Dispose removes
		/// whole.
		/// </summary>
		readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly Process device;

		public Board() {
			// before any registry call, as Mono reads it once a process
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/device");
			// The arguments are the loader versions the two instances report; the second one's
			// 2.03 is checked below.
			device = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" 1.07 2.03") { UseShellExecute = false, RedirectStandardOutput = true });
			for (int i = 0; i < Ports.Length; i++)
				Ports[i] = device.StandardOutput.ReadLine();
		}

		public void Dispose() {
			device.Kill();
			Directory.Delete(registry, true);
		}
	}

	[CollectionDefinition("board")]
	public class BoardCollection : ICollectionFixture<Board> { }

	[Collection("board")]
	public class CombitsTests {
		/// <summary>
		/// Instance keys of this USB device are found under this path in HKLM; the instance name is
		/// appended.
		/// </summary>
		const string Instances = @"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012\";
		readonly Board board;

		public CombitsTests(Board board) {
			this.board = board;
		}

		[Fact]
		public void GetpossiblesListsThePortOfEachInstance() {
			string[] ports = combits.getpossibles();
			Assert.Equal(board.Ports.OrderBy(p => p), ports.Take(2).OrderBy(p => p));
			// The result has 20 slots, with nulls after the found ports.
			Assert.Equal(Enumerable.Repeat<string>(null, 18), ports.Skip(2));
		}

		[Fact]
		public void GetpossiblesIsNullWhenAnInstanceHasNoDeviceParameters() {
			// An instance key without Device Parameters makes getpossibles give null; finally
			// removes it so other tests still see two instances.
			Registry.LocalMachine.CreateSubKey(Instances + "6&2b5e1a&0&3").Close();
			try {
				Assert.Null(combits.getpossibles());
			} finally {
				Registry.LocalMachine.DeleteSubKeyTree(Instances + "6&2b5e1a&0&3");
			}
		}

		[Fact]
		public void GetcommportReadsTheSiblingInstance() {
			Assert.Equal(board.Ports[1], combits.getcommport(2));
			// An index with no instance gives an empty string, not null.
			Assert.Equal("", combits.getcommport(7));
		}

		[Fact]
		public void InitialiseCommOpensThePort() {
			SerialPort sp = new SerialPort();
			Assert.True(combits.initialiseComm(board.Ports[0], sp, 1));
			Assert.True(sp.IsOpen);
			Assert.Equal(115200, sp.BaudRate);
			Assert.Equal(1, sp.ReceivedBytesThreshold);
			sp.Close();
		}

		[Fact]
		public void InitialiseCommSetsThresholdForWhatfor2AndFailsWithoutPort() {
			SerialPort sp = new SerialPort();
			Assert.True(combits.initialiseComm(board.Ports[1], sp, 2));
			Assert.Equal(1024, sp.ReceivedBytesThreshold);
			// A port that cannot be opened gives false instead of throwing.
			Assert.False(combits.initialiseComm("/dev/no-such-port", sp, 1));
		}

		[Fact]
		public void InitialiseCommTakesTheLoadersVersion() {
			string version = null;
			SerialPort sp = new SerialPort();
			Assert.Equal(2, combits.initialiseComm(board.Ports[1], sp, 1, ref version));
			Assert.Equal("2.03", version);
			sp.Close();
		}

		[Fact]
		public void InitialiseCommGives0WithoutPortAnd1WithoutAnswer() {
			string version = "as it was";
			Assert.Equal(0, combits.initialiseComm("/dev/no-such-port", new SerialPort(), 1, ref version));
			// The version is left unchanged when the port cannot be opened.
			Assert.Equal("as it was", version);
			// /dev/null opens but never answers, so the handshake times out and gives 1.
			Assert.Equal(1, combits.initialiseComm("/dev/null", new SerialPort(), 1, ref version));
		}
	}
}
