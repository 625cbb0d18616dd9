// Stand-in for the Unity engine's WWW: fetches its URL (http:// or file://) through WebRequest on
// a worker thread, so that the frame goes on while it downloads.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW
    {
        private readonly Task download;

        public WWW(string url)
        {
            download = Task.Run(() => Download(url));
        }

        public bool isDone
        {
            get { return download.IsCompleted; }
        }

        public string error { get; private set; }

        /// The body; empty after a failure.
        public byte[] bytes { get; private set; }

        /// Sized from the PNG header: width and height stand big-endian at bytes 16 and 20. A body
        /// too short for that gives an 8x8 texture.
        public Texture2D texture
        {
            get
            {
                if (bytes.Length < 24) return new Texture2D(8, 8);
                return new Texture2D(ReadInt(16), ReadInt(20));
            }
        }

        private void Download(string url)
        {
            try
            {
                using (var response = WebRequest.Create(url).GetResponse())
                using (var body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    bytes = body.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                bytes = new byte[0];
            }
        }

        private int ReadInt(int offset)
        {
            return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        }
    }
}
