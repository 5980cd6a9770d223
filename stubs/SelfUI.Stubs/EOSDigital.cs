// Stands in for the Canon EDSDK wrapper (EOSDigital.API / EOSDigital.SDK): the camera object,
// its events, the download info, the state event ids and WrapStream.
using System;
using System.IO;

namespace EOSDigital.SDK
{
    public enum StateEventID
    {
        /// <summary>
        /// Only the shutdown id is defined in this stub, while the EDSDK wrapper also lists other
        /// camera state events, such as capture and internal errors.
        /// </summary>
        Shutdown = 0x301,
    }
}

namespace EOSDigital.API
{
    using EOSDigital.SDK;

    public delegate void DownloadHandler(Camera sender, DownloadInfo Info);
    public delegate void LiveViewUpdate(Camera sender, Stream img);
    public delegate void StateUpdate(Camera sender, StateEventID eventID, int parameter);

    public class DownloadInfo
    {
        public string FileName { get; }
        internal byte[] Data { get; }

        internal DownloadInfo(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }
    }

    public class Camera
    {
        public bool SessionOpen { get; internal set; }

        public event DownloadHandler DownloadReady;
        public event LiveViewUpdate LiveViewUpdated;
        public event StateUpdate StateChanged;

        // Writes the photo into the folder under the info's file name.
        public void DownloadFile(DownloadInfo Info, string directory)
        {
            // This stub writes bytes it already holds in memory, while the EDSDK wrapper transfers
            // the image from the camera through the SDK before saving it.
            File.WriteAllBytes(Path.Combine(directory, Info.FileName), Info.Data);
        }

        internal void RaiseDownloadReady(DownloadInfo info) => DownloadReady?.Invoke(this, info);
        internal void RaiseLiveView(Stream img) => LiveViewUpdated?.Invoke(this, img);
        internal void RaiseStateChanged(StateEventID id, int parameter) => StateChanged?.Invoke(this, id, parameter);
    }

    // A read-only Stream over another stream (the SDK's live-view memory stream).
    public class WrapStream : Stream
    {
        private readonly Stream inner;

        public WrapStream(Stream inner) { this.inner = inner; }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
