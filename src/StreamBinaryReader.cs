/*
 * Reads primitive values and zero-terminated UTF-8 strings from a stream, the counterpart of
 * StreamBinaryWriter; the header is read with ReadString. The fixed-size reads throw
 * EndOfStreamException when the stream ends early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrino.Efir.Communication.Seriallization
{
    public static class StreamBinaryReader
    {
        public static byte ReadByte(Stream stream)
        {
            var result = stream.ReadByte();
            if (result == -1)
            {
                throw new EndOfStreamException("Stream data end");
            }
            // Stream.ReadByte returned a value from 0 to 255 here, so the mask and cast lose
            // nothing.
            return unchecked((byte)(result & 0xFF));
        }

        public static int ReadInt32(Stream stream)
        {
            var data = new byte[4];
            // With false as the last argument, ReadAtLeast returns fewer bytes at end of stream
            // instead of throwing; the check below turns that into EndOfStreamException.
            var bytesRead = stream.ReadAtLeast(data, 4, false);
            if (bytesRead != 4)
            {
                throw new EndOfStreamException("Stream data end");
            }
            // BitConverter uses the machine's byte order, as StreamBinaryWriter does.
            return BitConverter.ToInt32(data,0);
        }

        public static Int64 ReadInt64(Stream stream)
        {
            var data = new byte[8];
            var bytesRead = stream.ReadAtLeast(data, 8, false);
            if (bytesRead != 8)
            {
                throw new EndOfStreamException("Stream data end");
            }
            return BitConverter.ToInt64(data, 0);
        }

        public static DateTime ReadDateTime(Stream stream)
        {
            var value = ReadInt64(stream);
            // The ticks are marked UTC whatever kind the written value had, since only Ticks are
            // stored.
            var result = new DateTime(value, DateTimeKind.Utc);
            return result;
        }

        public static double ReadDouble(Stream stream)
        {
            var data = new byte[8];
            var bytesRead = stream.ReadAtLeast(data, 8, false);
            if (bytesRead != 8)
            {
                throw new EndOfStreamException("Stream data end");
            }
            return BitConverter.ToDouble(data, 0);
        }

        public static string ReadString(Stream stream)
        {
            // Starts with a 2048-byte buffer, grown by 2048 bytes whenever it fills.
            var data = new byte[2048];

            var currentPos = 0;

            while (true)
            {
                var value=stream.ReadByte();
                // Stops at the zero terminator, which is consumed, or at end of stream. Reading
                // byte by byte leaves the stream just after the string.
                if (value == -1 || value == 0x00)
                {
                    break;
                }
                data[currentPos] = unchecked((byte)(value & 0xFF));
                currentPos++;
                // For example, after the 2048th byte the buffer grows to 4096 before the next byte
                // is stored.
                if (currentPos >= data.Length)
                {
                    var extended = new byte[data.Length + 2048];
                    data.CopyTo(extended, 0);
                    data = extended;
                }
            }
            if (currentPos == 0)
                return String.Empty;

            var result = Encoding.UTF8.GetString(data, 0, currentPos);

            return result;
        }

        

    }
}
