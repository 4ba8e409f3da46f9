/*
 * Writes primitive values and zero-terminated UTF-8 strings in the layout that StreamBinaryReader
 * reads back, using the machine's byte order through BitConverter.
 */
using System;
using System.IO;
using System.Text;

namespace Garrino.Efir.Communication.Seriallization 
{
    public static class StreamBinaryWriter
    {
        public static void WriteByte(Stream stream, byte value)
        {
            stream.WriteByte(value);
        }

        public static void WriteInt32(Stream stream, int value)
        {
            var data=BitConverter.GetBytes(value);
            stream.Write(data, 0, 4);
        }

        public static void WriteInt64(Stream stream, long value)
        {
            var data=BitConverter.GetBytes(value);
            stream.Write(data, 0, 8);
        }

        public static void WriteDateTime(Stream stream, DateTime value)
        {
            // Only Ticks are written, so the DateTimeKind is lost; ReadDateTime marks the value as
            // UTC.
            WriteInt64(stream, value.Ticks);
        }

        public static void WriteDouble(Stream stream, double value)
        {
            var data = BitConverter.GetBytes(value);
            stream.Write(data, 0, 8);
        }

        public static void WriteString(Stream stream, string value)
        {
            var data = Encoding.UTF8.GetBytes(value);
            stream.Write(data, 0, data.Length);
            // The zero byte ends the string for ReadString, so a value containing a NUL character
            // would be read back cut short.
            stream.WriteByte(0);
            
        }
    }
}
