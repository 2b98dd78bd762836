using System.IO;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// A file on its way: sent from data, or received into a stream. left counts the bytes still to
    /// go.
    /// </summary>
    class FileWrapper
    {
        public int id;
        public int size;
        public int left;
        public byte[] data;
        private FileStream stream;

        public FileWrapper(int id, int size, byte[] data)
        {
            this.id = id;
            this.size = size;
            this.left = size;
            this.data = data;
        }

        public FileWrapper(int id, int size, FileStream stream)
        {
            this.id = id;
            this.size = size;
            this.left = size;
            this.stream = stream;
        }

        public void WriteData(byte[] buf, int offset, int count)
        {
            stream.Write(buf, offset, count);
        }

        public void Close()
        {
            stream.Close();
        }
    }
}
