// Stand-in for System.IO.Ports.SerialPort in the tests and the example, as Mono's throws for
// ParityReplace, ReceivedBytesThreshold and DiscardNull and can't open a pseudo-terminal. It opens
// PortName as a file; the line settings are kept and change nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Ports {
	public class SerialPort {
		struct PollFd {
			public int fd;
			public short events, revents;
		}

		[DllImport("libc")] static extern int open(string path, int flags);
		[DllImport("libc")] static extern int close(int fd);
		[DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] static extern int poll(ref PollFd fds, UIntPtr count, int timeout);

		int fd = -1;
		readonly List<byte> received = new List<byte>();

		public string PortName;
		public int BaudRate, DataBits, ReceivedBytesThreshold, ReadBufferSize, WriteBufferSize, ReadTimeout;
		public bool DiscardNull, RtsEnable, DtrEnable;
		public byte ParityReplace;
		public Parity Parity;
		public StopBits StopBits;
		public Handshake Handshake;
		public bool IsOpen { get { return fd >= 0; } }

		public void Open() {
			fd = open(PortName, 2 | 0x100); // O_RDWR | O_NOCTTY
			if (fd < 0)
				throw new IOException("Cannot open " + PortName);
			DiscardInBuffer(); // only what arrives from now on
		}

		public void Close() {
			close(fd);
			fd = -1;
			received.Clear();
		}

		public void Write(byte[] buffer, int offset, int count) {
			if ((int)write(fd, buffer.Skip(offset).Take(count).ToArray(), (IntPtr)count) != count)
				throw new IOException("Cannot write to " + PortName);
		}

		// Takes what the buffer holds, up to count bytes, waiting up to ReadTimeout for the first.
		public int Read(byte[] buffer, int offset, int count) {
			DateTime end = DateTime.Now.AddMilliseconds(ReadTimeout);
			Receive(0);
			while (received.Count == 0) {
				int left = (int)(end - DateTime.Now).TotalMilliseconds;
				if (left <= 0)
					throw new TimeoutException();
				if (!Receive(left))
					Thread.Sleep(left); // at end of file nothing more comes
			}
			int n = Math.Min(count, received.Count);
			received.CopyTo(0, buffer, offset, n);
			received.RemoveRange(0, n);
			return n;
		}

		public void DiscardInBuffer() {
			Receive(0);
			received.Clear();
		}

		// Moves what has arrived into the buffer, waiting up to timeout ms; false at end of file.
		bool Receive(int timeout) {
			PollFd port = new PollFd { fd = fd, events = 1 }; // POLLIN
			byte[] chunk = new byte[4096];
			while (poll(ref port, (UIntPtr)1, timeout) > 0) {
				int n = (int)read(fd, chunk, (IntPtr)chunk.Length);
				if (n <= 0)
					return false;
				received.AddRange(chunk.Take(n).Where(b => !DiscardNull || b != 0));
				timeout = 0;
			}
			return true;
		}
	}
}
