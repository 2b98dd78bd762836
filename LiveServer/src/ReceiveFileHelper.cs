using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;

namespace LiveServer
{
    /// <summary>
    /// Receives one file as records: a 4-byte type and a 4-byte total length that includes the
    /// header, both in machine byte order.
    /// </summary>
    class ReceiveFileHelper
    {
        const int TLV_HEAD_LENGTH = 8;

        private int fileId = 0;
        int fileSize = 0;

        string fileName;
        private Socket fileSocket;

        FileStream dataStream;
        int gotSize = 0;

        public delegate void UpdateFileListItemProgressDelegate(string name, int value);
        public delegate void PlayingFileDelegate(string name);

        public event UpdateFileListItemProgressDelegate UpdateFileListItemProgress;
        public event PlayingFileDelegate PlayingFile;

        public ReceiveFileHelper(Socket s)
        {
            fileSocket = s;
            // 0 means Receive blocks with no timeout.
            fileSocket.ReceiveTimeout = 0;

            Thread receiveThread = new Thread(new ThreadStart(ReceiveFileProc));
            receiveThread.Name = "Receive File Thread";
            receiveThread.Start();
        }

        void ReceiveFileProc()
        {
            byte[] buf = new byte[1024 * 1024];
            // Socket reads of up to 1 MiB are appended to this 4 MiB buffer until whole records
            // can be parsed.
            byte[] dataBuf = new byte[1024 * 1024 << 2];
            int dataBufLen = 0;

            while (true)
            {
                try
                {
                    if (!fileSocket.Connected)
                    {
                        break;
                    }
                    int count = fileSocket.Receive(buf);
                    if (count <= 0)
                    {
                        break;
                    }
                    Array.Copy(buf, 0, dataBuf, dataBufLen, count);
                    dataBufLen += count;

                    while (true)
                    {
                        // Parsing repeats until a call consumes nothing, meaning fewer than 8
                        // bytes or an incomplete record remain.
                        int remLen = ParseTlv(dataBuf, dataBufLen);
                        if (remLen == dataBufLen)
                        {
                            break;
                        }
                        dataBufLen = remLen;
                    }

                    // Receiving stops once the bytes written reach the size announced by the
                    // create record.
                    if (dataStream != null && gotSize >= fileSize)
                        break;
                }
                catch (Exception e)
                {
                    // A record that cannot be handled would be parsed again and again, so the
                    // transfer ends here.
                    Console.WriteLine(e.Message);
                    break;
                }
            }

            try
            {
                if (fileSocket.Connected)
                {
                    fileSocket.Disconnect(true);
                }
                fileSocket.Close();
                fileSocket.Dispose();
                Console.WriteLine("ReceiveFileProc socket closed");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            fileSocket = null;

            CloseFile();

            // Raised after the file is closed. fileName is null if no create record arrived.
            if (PlayingFile != null)
            {
                PlayingFile(fileName);
            }
        }

        int ParseTlv(byte[] buf, int len)
        {
            if (len >= TLV_HEAD_LENGTH)
            {
                int type = BitConverter.ToInt32(buf, 0);
                int length = BitConverter.ToInt32(buf, 4);
                // A record is handled only once all of its length bytes, header included, have
                // arrived.
                if (len < length)
                {
                    return len;
                }
                const int PQAIRSCREEN_FILE_CREATE = 0x63626162;
                const int PQAIRSCREEN_FILE_WRITE  = 0x63626163;
                switch (type)
                {
                    case PQAIRSCREEN_FILE_CREATE:
                        CreateFile(buf, length);
                        break;
                    case PQAIRSCREEN_FILE_WRITE:
                        WriteFile(buf, length);
                        break;
                }
                // Records of unknown type are skipped by their length.
                Array.Copy(buf, length, buf, 0, len - length);
                return len - length;
            }
            return len;
        }

        void CreateFile(byte[] buf, int len)
        {
            // Create payload: file id at offset 8, size at 12, then a UTF-8 name up to the
            // record's end. Path.GetFileName keeps only the last path component.
            fileId = BitConverter.ToInt32(buf, 8);
            fileSize = BitConverter.ToInt32(buf, 12);
            fileName = Path.GetFileName(Encoding.UTF8.GetString(buf, TLV_HEAD_LENGTH + 8, len - (TLV_HEAD_LENGTH + 8)));

            dataStream = new FileStream(Globals.localRecordDirectory + fileName, FileMode.Create);
            gotSize = 0;
        }

        void WriteFile(byte[] buf, int len)
        {
            int id = BitConverter.ToInt32(buf, 8);
            // Write payload: file id at offset 8, data from offset 12. Records for another id or
            // with no data are ignored.
            int dataLen = len - (TLV_HEAD_LENGTH + 4);

            if (id == fileId && dataLen > 0)
            {
                gotSize += dataLen;
                dataStream.Write(buf, TLV_HEAD_LENGTH + 4, dataLen);
                Console.WriteLine("count = " + dataLen);
                if (UpdateFileListItemProgress != null)
                {
                    // The long cast keeps gotSize * 100 from overflowing int. 30000000 * 100
                    // exceeds int.MaxValue.
                    UpdateFileListItemProgress(fileName, (int)((long)gotSize * 100 / fileSize));
                }
            }
        }

        void CloseFile()
        {
            if (dataStream != null)
            {
                dataStream.Close();
                dataStream.Dispose();
                dataStream = null;
            }
        }
    }
}
