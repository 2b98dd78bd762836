/*
 * Drives LiveServer's file receiver, viewer connection and GDI capture through real loopback
 * sockets. ConnectedPair gives a connected socket pair: the code under test gets the accepted end,
 * and the test writes to or reads from the other. Message builds the records the receiver parses,
 * and the tests wait on the receiver's events with timeouts. The test then checks the files
 * written, or reads back the bytes the code sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LiveServer;
using Xunit;

namespace Tests
{
    public class LiveServerTests
    {
        /// <summary>
        /// Record type values written into the first four bytes: FileCreate carries the file size
        /// and name, FileWrite carries data.
        /// </summary>
        const int FileCreate = 0x63626162;
        const int FileWrite = 0x63626163;

        static Socket[] ConnectedPair()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket remote = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            remote.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Socket local = listener.AcceptSocket();
            // Only one connection is needed, so the listener stops once it has accepted that
            // connection.
            listener.Stop();
            return new[] { local, remote };
        }

        /// <summary>
        /// Record layout: type, total length, id, an optional size field, then the body, each
        /// number as four bytes in machine byte order. For example, a FileCreate for "talk.264" has
        /// a 16-byte head and an 8-byte name, so the length field is 24.
        /// </summary>
        static byte[] Message(int type, int id, int? size, byte[] body)
        {
            int head = size.HasValue ? 16 : 12;
            byte[] m = new byte[head + body.Length];
            Array.Copy(BitConverter.GetBytes(type), 0, m, 0, 4);
            // The length field counts the header itself, not just the body.
            Array.Copy(BitConverter.GetBytes(m.Length), 0, m, 4, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, m, 8, 4);
            if (size.HasValue)
            {
                Array.Copy(BitConverter.GetBytes(size.Value), 0, m, 12, 4);
            }
            Array.Copy(body, 0, m, head, body.Length);
            return m;
        }

        // Each message is sent in two halves with a pause between, so the helper reads it in parts.
        static void SendInHalves(Socket s, byte[] m)
        {
            // Integer halving puts the extra byte of an odd-length message in the second part; 24
            // bytes go as 12 and 12.
            s.Send(m, 0, m.Length / 2, SocketFlags.None);
            Thread.Sleep(150);
            s.Send(m, m.Length / 2, m.Length - m.Length / 2, SocketFlags.None);
            Thread.Sleep(150);
        }

        [Fact]
        public void ReceivedRecordingLandsInTheRecordFolderAndIsPlayed()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Globals.localRecordDirectory = folder + Path.DirectorySeparatorChar;

            // The second name tries to leave the folder; only its last part, escape.264, is
            // expected to be written.
            foreach (string sentName in new[] { "talk.264", "../escape.264" })
            {
                byte[] data = new byte[5000];
                // The same seed gives the same 5000 bytes on each pass.
                new Random(1).NextBytes(data);

                Socket[] pair = ConnectedPair();
                ReceiveFileHelper helper = new ReceiveFileHelper(pair[0]);
                string played = null;
                ManualResetEvent done = new ManualResetEvent(false);
                helper.PlayingFile += name => { played = name; done.Set(); };

                // The declared size is 5000, which the two writes below fill with 3000 and 2000
                // bytes, both under id 7.
                SendInHalves(pair[1], Message(FileCreate, 7, data.Length, Encoding.UTF8.GetBytes(sentName)));
                SendInHalves(pair[1], Message(FileWrite, 7, null, SubArray(data, 0, 3000)));
                SendInHalves(pair[1], Message(FileWrite, 7, null, SubArray(data, 3000, 2000)));

                // PlayingFile is expected once all 5000 declared bytes have arrived.
                Assert.True(done.WaitOne(5000));
                string expectedName = Path.GetFileName(sentName);
                Assert.Equal(expectedName, played);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, expectedName)));
                pair[1].Close();
            }
            // One file from each pass: talk.264 and escape.264.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder), "escape.264")));

            // A record the helper cannot handle, here data before any file was created, ends the
            // connection instead of being read again and again.
            Socket[] stray = ConnectedPair();
            ReceiveFileHelper strayHelper = new ReceiveFileHelper(stray[0]);
            ManualResetEvent ended = new ManualResetEvent(false);
            // PlayingFile is the only signal the test watches, so the helper is expected to raise
            // it when it drops the connection too.
            strayHelper.PlayingFile += name => ended.Set();
            // Id 0 was never opened with FileCreate, and the record is sent whole.
            stray[1].Send(Message(FileWrite, 0, null, new byte[100]));
            Assert.True(ended.WaitOne(5000));
            stray[1].Close();

            // The progress of a file over 21 MB stays a percentage.
            int size = 22000000, lastProgress = -1;
            bool progressInRange = true;
            Socket[] big = ConnectedPair();
            ReceiveFileHelper bigHelper = new ReceiveFileHelper(big[0]);
            ManualResetEvent bigDone = new ManualResetEvent(false);
            // The &= keeps progressInRange false once any report falls outside 0 to 100.
            bigHelper.UpdateFileListItemProgress += (name, value) => { progressInRange &= value >= 0 && value <= 100; lastProgress = value; };
            bigHelper.PlayingFile += name => bigDone.Set();
            // 22,000,000 bytes times 100 is 2,200,000,000, more than int.MaxValue (2,147,483,647),
            // so a percentage computed as received*100 in an int would not fit.
            big[1].Send(Message(FileCreate, 8, size, Encoding.UTF8.GetBytes("long.264")));
            // Each part is 1,000,012 bytes: a 12-byte head with 1,000,000 data bytes.
            byte[] part = Message(FileWrite, 8, null, new byte[1000000]);
            // The loop runs for sent = 0 to 21,000,000, which is 22 parts and exactly the declared
            // 22,000,000 bytes.
            for (int sent = 0; sent < size; sent += 1000000)
            {
                big[1].Send(part);
            }
            Assert.True(bigDone.WaitOne(10000));
            Assert.True(progressInRange);
            Assert.Equal(100, lastProgress);
            big[1].Close();
            Directory.Delete(folder, true);
        }

        static byte[] SubArray(byte[] a, int offset, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(a, offset, r, 0, count);
            return r;
        }

        /// <summary>
        /// Receive may return fewer bytes than asked, so the loop keeps reading; a zero return
        /// means the peer closed early and fails the test.
        /// </summary>
        static byte[] ReadExactly(Socket s, int count)
        {
            byte[] r = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Receive(r, got, count - got, SocketFlags.None);
                Assert.True(n > 0);
                got += n;
            }
            return r;
        }

        [Fact]
        public void ViewerGetsWholeFramesAndGoesDeadWhenItCloses()
        {
            Socket[] pair = ConnectedPair();
            ClientNet client = new ClientNet(pair[0]);
            string goneLine = null;
            ManualResetEvent gone = new ManualResetEvent(false);
            client.PrintDebugInfo = info => { goneLine = info; gone.Set(); };

            byte[] frame = new byte[] { 0, 0, 0, 1, 0x67, 0x42, 9, 9 };
            // Only the first 6 of the 8 bytes are given as frame length, so the last two must not
            // be sent.
            client.PushFrameData(frame, 6, 1920, 1080);

            // 22 bytes: a 16-byte head of type, length, width and height, then the 6 frame bytes.
            byte[] got = ReadExactly(pair[1], 22);
            Assert.Equal(0x50510301, BitConverter.ToInt32(got, 0));
            Assert.Equal(22, BitConverter.ToInt32(got, 4));
            Assert.Equal(1920, BitConverter.ToInt32(got, 8));
            Assert.Equal(1080, BitConverter.ToInt32(got, 12));
            Assert.Equal(SubArray(frame, 0, 6), SubArray(got, 16, 6));
            Assert.True(client.Alive);

            // Closing the viewer's end is expected to make the client log a line through
            // PrintDebugInfo and report Alive as false.
            pair[1].Close();
            Assert.True(gone.WaitOne(5000));
            Assert.False(client.Alive);
            Assert.NotNull(goneLine);
        }

        [Fact]
        public void GdiCaptureGivesAFrameOfTheDisplaySize()
        {
            GDICaptureScreen capture = new GDICaptureScreen();
            capture.Start();
            try
            {
                byte[] screenData = new byte[16384000];
                int width = 0, height = 0, stride = 0, bitsPerPixel, frameIndex;
                bool got = false;
                // Up to 20 attempts are made, as an early call may return no frame yet.
                for (int i = 0; i < 20 && !got; i++)
                {
                    got = capture.GetOneFrame(out width, out height, screenData, out stride, out bitsPerPixel, out frameIndex);
                }

                Assert.True(got);
                System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                Assert.Equal(bounds.Width, width);
                Assert.Equal(bounds.Height, height);
                // At least three bytes per pixel; rows may be padded beyond that.
                Assert.True(stride >= width * 3);
            }
            finally
            {
                capture.Stop();
            }
        }
    }
}
