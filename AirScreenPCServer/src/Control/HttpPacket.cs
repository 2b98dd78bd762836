/*
 * Parses one raw HTTP message held in a byte buffer into its first line, a header collection and
 * an optional body. IsFullHeader tells a caller whether the buffer already holds the CRLF CRLF
 * that ends the headers. CreateHttpPacketFromBuffer then splits the bytes, and ContentLength, read
 * from the parsed headers, decides how many body bytes are copied.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace AirScreenPCServer.Control
{
    class HttpPacket
    {
        public byte[] content;

        public static HttpPacket CreateHttpPacketFromBuffer(byte[] inBuf, int len)
        {
            HttpPacket httpPacket = new HttpPacket();

            int pos = 0;

            // The first line runs up to the first CR LF pair (bytes 13 and 10) and is decoded as
            // UTF-8. Afterwards pos points just past that pair.
            for (int i = pos; i < len - 2; i++)
            {
                if (inBuf[i] == 13 && inBuf[i + 1] == 10)
                {
                    httpPacket.FirstLine = Encoding.UTF8.GetString(inBuf, pos, i - pos);
                    pos = i + 2;
                    break;
                }
            }

            for (int i = pos; i < len - 2; i++)
            {
                if (inBuf[i] == 13 && inBuf[i + 1] == 10)
                {

                    // A non-empty line becomes a header split at its first colon, so values such
                    // as URLs keep their own colons. Lines without a colon are dropped. An empty
                    // line ends the headers and leaves pos at the first body byte.
                    if (i - pos > 0)
                    {
                        string item = Encoding.UTF8.GetString(inBuf, pos, i - pos);
                        pos = i + 2;
                        if (item.Contains(':'))
                        {
                            string[] split = item.Split(new[] { ':' }, 2);
                            httpPacket.header.Add(split[0].Trim(), split[1].Trim());
                        }
                    }
                    else
                    {
                        pos = i + 2;
                        break;
                    }
                }
            }

            if (httpPacket.ContentLength != 0)
            {
                // The body must fill the rest of the buffer exactly. Example: with len 100 and
                // headers ending at 80, only Content-Length 20 is accepted.
                if (httpPacket.ContentLength != len - pos)
                {
                    //this is an invalid HTTP packet, content length and rest data length mismatch
                    return null;
                }

                httpPacket.content = new byte[httpPacket.ContentLength];
                Array.Copy(inBuf, pos, httpPacket.content, 0, httpPacket.ContentLength);
            }

            return httpPacket;
        }

        /// <summary>
        /// for a full header we expect CRLF CRLF ending
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static bool IsFullHeader(byte[] buff, int len)
        {
            for (int i = 0; i <= len - 4;i++)
            {
                if (buff[i] == 13 && buff[i + 1] == 10 && buff[i + 2] == 13 && buff[i + 3] == 10)
                    return true;
            }
            return false;
        }

        public string FirstLine { get; set; }

        /// <summary>
        /// NameValueCollection matches names case-insensitively and, for a repeated name, returns
        /// the values joined by commas.
        /// </summary>
        public NameValueCollection header = new NameValueCollection();

        /// <summary>
        /// Returns 0 when the header is absent. A value that is not an integer makes int.Parse
        /// throw.
        /// </summary>
        public int ContentLength
        {
            get {
                var contentLength = header["Content-Length"];
                if (contentLength!=null)
                    return int.Parse(contentLength);
                return 0;
            }
        }

        /// <summary>
        /// Builds one "name : value" line per header, each ending in Environment.NewLine,
        /// optionally preceded by the first line.
        /// </summary>
        public string DumpHeader(bool withFirstLine)
        {
            string outS = "";
            if (withFirstLine)
                outS += FirstLine + Environment.NewLine;

            foreach (string key in header.AllKeys)
            {
                outS += string.Format("{0} : {1}", key, header[key])+Environment.NewLine;
            }

            return outS;
        }
    }
}
