using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace UpgradeFirmware {
	// Plugs stubs/device in with two instances on a new, empty registry folder for the whole run.
	public class Board : IDisposable {
		public readonly string[] Ports = new string[2];
		readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly Process device;

		public Board() {
			// Mono reads MONO_REGISTRY_PATH once a process, so before any registry call.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/device"));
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
		const string Instances = @"SYSTEM\CurrentControlSet\Enum\USB\VID_1B45&PID_1012\";
		readonly Board board;

		public CombitsTests(Board board) {
			this.board = board;
		}

		[Fact]
		public void GetpossiblesListsThePortOfEachInstance() {
			string[] ports = combits.getpossibles();
			Assert.Equal(board.Ports.OrderBy(p => p), ports.Take(2).OrderBy(p => p));
			Assert.Equal(Enumerable.Repeat<string>(null, 18), ports.Skip(2));
		}

		[Fact]
		public void GetpossiblesIsNullWhenAnInstanceHasNoDeviceParameters() {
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
			Assert.Equal("", combits.getcommport(7));
		}
	}
}
