using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ModuleShared;

public static class StreamExtensions
{
    public static void WriteUTF8NT(this BinaryWriter bw, string s) {
        // Throws if s is null; embedded zero bytes in s would end the string early when it is read
        // back.
        bw.Write(Encoding.UTF8.GetBytes(s));
        bw.Write((byte)0);
    }
    
    public static string ReadUTF8NT(this BinaryReader br) {
        var bytes = new List<byte>();
        byte b;
        do {
            // ReadByte throws EndOfStreamException if the stream ends before a zero terminator.
            b = br.ReadByte();
            if (b != 0) bytes.Add(b);
        } while (b != 0);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Write an <see cref="Enum"/> to the <see cref="BinaryWriter"/>.
    /// </summary>
    public static void Write(this BinaryWriter bw, Enum e) {
        // Writes only the underlying integral value, so the reader must know both the enum type
        // and its width.
        var underlyingType = Enum.GetUnderlyingType(e.GetType());
        var underlyingValue = Convert.ChangeType(e, underlyingType);

        // Chooses the BinaryWriter.Write overload that matches the underlying type, e.g.
        // Write(int) for an int-based enum.
        var writeMethod = bw.GetType().GetMethod("Write", new[] { underlyingType }) ?? throw new ArgumentException("Couldn't find a suitable type to write using.", nameof(e));
        writeMethod?.Invoke(bw, [underlyingValue]);
    }
    

    /// <summary>
    /// Reads all bytes from the source stream starting from current position to the end.
    /// <para>For .Net 4.0 support, see <see href="https://stackoverflow.com/a/1080445/13305150"/></para>
    /// </summary>
    /// <param name="source">Our source stream. It shall be in readable state and have the Position set to the start of desired data.</param>
    public static string ReadToEnd(this Stream source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source), "Source stream can not be null");
        }

        // Disposing the reader also disposes source, so the caller cannot use the stream
        // afterwards.
        using var readStream = new StreamReader(source);
        return readStream.ReadToEnd();
    }

    /// <summary>
    /// Asynchronously reads all bytes from the source stream starting from current position to the end.
    /// <para>For .Net 4.0 support, see <see href="https://stackoverflow.com/a/1080445/13305150"/></para>
    /// </summary>
    /// <param name="source">Our source stream. It shall be in readable state and have the Position set to the start of desired data.</param>
    public static async Task<string> ReadToEndAsync(this Stream source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source), "Source stream can not be null");
        }

        StreamReader readStream = new StreamReader(source);
        try
        {
            return await readStream.ReadToEndAsync();
        }
        finally
        {
            if (readStream != null)
            {
                ((IDisposable)readStream).Dispose();
            }
        }
    }

    /// <summary>
    /// Copies stream to destination using buffer multiplied by given scale <paramref name="bufferScale"/>.
    /// </summary>
    /// <param name="source">Our readable state stream - data source.</param>
    /// <param name="destination">Our writable state stream - data destination.</param>
    /// <param name="bufferSize">Size of data chunk to write to destination at single step.</param>
    /// <param name="bufferScale">Buffer size multiplier.</param>
    public static void BufferedCopyTo(this Stream source, Stream destination, int bufferSize = 64 * 1024, int bufferScale = 4) {
        // Disposing the buffer also disposes source.
        using var bufferedStream = new BufferedStream(source, bufferSize * bufferScale);
        bufferedStream.CopyTo(destination, bufferSize);
    }

    /// <summary>
    /// Copies stream to destination using buffer multiplied by given scale <paramref name="bufferScale"/>.
    /// </summary>
    /// <param name="source">Our readable state stream - data source.</param>
    /// <param name="destination">Our writable state stream - data destination.</param>
    /// <param name="bufferSize">Size of data chunk to write to destination at single step.</param>
    /// <param name="bufferScale">Buffer size multiplier.</param>
    public static async Task BufferedCopyToAsync(this Stream source, Stream destination, int bufferSize = 64 * 1024, int bufferScale = 4)
    {
        BufferedStream bufferStream = new BufferedStream(source, bufferSize * bufferScale);
        try
        {
            await bufferStream.CopyToAsync(destination, bufferSize);
        }
        finally
        {
            if (bufferStream != null) {
                await bufferStream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Copies stream to destination using at least 2x bufferSize.
    /// </summary>
    /// <param name="source">Our readable state stream - data source.</param>
    /// <param name="destination">Our writable state stream - data destination.</param>
    /// <param name="bufferSize">Size of data chunk to write to destination at single step.</param>
    public static void CopyToDoubleBuffered(this Stream source, Stream destination, int bufferSize = 64 * 1024) {
        // Two buffers let the write of one chunk overlap with the read of the next.
        var buffer1 = new byte[bufferSize];
        var buffer2 = new byte[bufferSize];

        bool useBuffer1 = false;
        byte[] currentBuffer;
        byte[] writeBuffer;

        int bytesRead = source.Read(buffer1, 0, bufferSize);

        while(bytesRead > 0) {
            currentBuffer = useBuffer1 ? buffer1 : buffer2;
            writeBuffer = useBuffer1 ? buffer2 : buffer1;

            // writeBuffer is the buffer just filled by the previous read, and bytesRead is that
            // read's count.
            var writeTask = destination.WriteAsync(writeBuffer.AsMemory(0, bytesRead)).AsTask();
            var readTask = source.ReadAsync(currentBuffer.AsMemory(0, bufferSize)).AsTask();

            // Blocks the calling thread until both the read and the write finish.
            Task.WaitAll(readTask, writeTask);

            bytesRead = readTask.Result;
            useBuffer1 = !useBuffer1;
        }
    }
}
