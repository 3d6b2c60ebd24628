/*
 * Wraps another stream and caps read and write throughput separately, each with a fixed one-second
 * window. Before each operation, the bytes already counted in the window plus the requested size
 * are compared with the limit; if they would exceed it, the call waits out the rest of the window
 * and starts a fresh one. The synchronous Read and Write overloads share the Throttle helper and
 * block the thread, while ReadAsync and WriteAsync repeat the same logic inline with a cancellable
 * Task.Delay. Seeking, length, position and flushing pass straight through.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class ThrottledStream : Stream
    {
        /// <summary>
        /// A limit of zero or less turns throttling off for that direction.
        /// </summary>
        private int _readBytesPerSec; // bytes per second
        private int _writeBytesPerSec;
        private readonly Stream _baseStream;
        /// <summary>
        /// Bytes counted since the matching interval start; the count and its start time are always
        /// reset together when a window ends.
        /// </summary>
        private long _readBytesThisInterval;
        private long _writeBytesThisInterval;
        private DateTime _readIntervalStart;
        private DateTime _writeIntervalStart;
        public ThrottledStream(Stream baseStream, int readBytesPerSec, int writeBytesPerSec)
        {
            _readBytesPerSec = readBytesPerSec;
            _writeBytesPerSec = writeBytesPerSec;
            // A null base stream is rejected here, so every pass-through member can use it
            // directly.
            _baseStream = baseStream ?? throw new ArgumentNullException(nameof(baseStream));
            _readIntervalStart = DateTime.UtcNow;
            _writeIntervalStart = DateTime.UtcNow;
        }

        public override bool CanRead => _baseStream.CanRead;

        public override bool CanSeek => _baseStream.CanSeek;

        public override bool CanWrite => _baseStream.CanWrite;

        public override long Length => _baseStream.Length;

        public override long Position
        {
            get { return _baseStream.Position; }
            set { _baseStream.Position = value; }
        }

        public override void Flush()
        {
            _baseStream.Flush();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = new CancellationToken())
        {
            if (_readBytesPerSec > 0)
            {
                var now = DateTime.UtcNow;
                var elapsed = (now - _readIntervalStart).TotalSeconds;
                if (elapsed >= 1)
                {
                    _readIntervalStart = now;
                    _readBytesThisInterval = 0;
                }
                // The check uses the requested buffer size, but the counter later grows by the
                // bytes actually read. Example: with a limit of 1000, 0.4 s into the window and
                // 800 bytes counted, a 300-byte request gives 1100 > 1000, so the call waits about
                // 0.6 s and starts a new window.
                if (_readBytesThisInterval + buffer.Length > _readBytesPerSec)
                {
                    var waitTime = 1 - elapsed;
                    if (waitTime > 0)
                        await Task.Delay((int)(waitTime * 1000), cancellationToken);
                    _readIntervalStart = DateTime.UtcNow;
                    _readBytesThisInterval = 0;
                }
            }
            var result = await _baseStream.ReadAsync(buffer, cancellationToken);
            var count = result;
            _readBytesThisInterval += count;
            return count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = new CancellationToken())
        {
            if (_writeBytesPerSec > 0)
            {
                var now = DateTime.UtcNow;
                var elapsed = (now - _writeIntervalStart).TotalSeconds;
                if (elapsed >= 1)
                {
                    _writeIntervalStart = now;
                    _writeBytesThisInterval = 0;
                }
                if (_writeBytesThisInterval + buffer.Length > _writeBytesPerSec)
                {
                    var waitTime = 1 - elapsed;
                    if (waitTime > 0)
                        await Task.Delay((int)(waitTime * 1000), cancellationToken);
                    _writeIntervalStart = DateTime.UtcNow;
                    _writeBytesThisInterval = 0;
                }
            }
            await _baseStream.WriteAsync(buffer, cancellationToken);
            // The whole buffer is counted because the base WriteAsync either writes all of it or
            // throws.
            _writeBytesThisInterval += buffer.Length;
        }

        /// <summary>
        /// Shared by the synchronous overloads; the window fields are passed by ref so one helper
        /// serves both directions. If the previous window had already expired, elapsed is still at
        /// least 1 after the reset, so no sleep happens even when the request alone exceeds the
        /// limit. A request is never split, so a buffer larger than the limit still goes through in
        /// one call.
        /// </summary>
        private static void Throttle(ref DateTime intervalStart, ref long bytesThisInterval, int bytesPerSec, int count)
        {
            if (bytesPerSec <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var elapsed = (now - intervalStart).TotalSeconds;
            if (elapsed >= 1)
            {
                intervalStart = now;
                bytesThisInterval = 0;
            }
            if (bytesThisInterval + count > bytesPerSec)
            {
                var waitTime = 1 - elapsed;
                if (waitTime > 0)
                    Thread.Sleep((int)(waitTime * 1000));
                intervalStart = DateTime.UtcNow;
                bytesThisInterval = 0;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _baseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _baseStream.SetLength(value);
        }

        /// <summary>
        /// Disposing the wrapper also disposes the base stream, so the base stream must not be used
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _baseStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int Read(Span<byte> buffer)
        {
            Throttle(ref _readIntervalStart, ref _readBytesThisInterval, _readBytesPerSec, buffer.Length);
            var count = _baseStream.Read(buffer);
            // Counts what the base stream returned, which may be less than buffer.Length, so a
            // short read uses less of the window.
            _readBytesThisInterval += count;
            return count;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            // Arguments are checked before throttling, so bad arguments fail at once instead of
            // after a sleep.
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(buffer), "Offset + Count is outside of the range of the buffer length.");
            }
            Throttle(ref _readIntervalStart, ref _readBytesThisInterval, _readBytesPerSec, count);
            var result = _baseStream.Read(buffer, offset, count);
            _readBytesThisInterval += result;
            return result;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Throttle(ref _writeIntervalStart, ref _writeBytesThisInterval, _writeBytesPerSec, buffer.Length);
            _baseStream.Write(buffer);
            _writeBytesThisInterval += buffer.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(buffer), "Offset + Count is outside of the range of the buffer length.");
            }
            Throttle(ref _writeIntervalStart, ref _writeBytesThisInterval, _writeBytesPerSec, count);
            _baseStream.Write(buffer, offset, count);
            _writeBytesThisInterval += count;
        }
    }
}
