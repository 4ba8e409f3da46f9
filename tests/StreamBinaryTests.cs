using System;
using System.IO;
using Xunit;

namespace Garrino.Efir.Communication.Seriallization.Tests
{
    public class StreamBinaryTests
    {
        [Fact]
        public void PrimitivesReadBackAsWritten()
        {
            var time = new DateTime(2026, 12, 13, 14, 15, 16, DateTimeKind.Local);
            var longText = new string('ж', 1500);
            var stream = new MemoryStream();
            StreamBinaryWriter.WriteByte(stream, 0xAB);
            StreamBinaryWriter.WriteInt32(stream, -123456);
            StreamBinaryWriter.WriteInt64(stream, 1234567890123L);
            StreamBinaryWriter.WriteDouble(stream, 3.25);
            StreamBinaryWriter.WriteDateTime(stream, time);
            StreamBinaryWriter.WriteString(stream, "привет");
            StreamBinaryWriter.WriteString(stream, longText);
            stream.Position = 0;

            Assert.Equal(0xAB, StreamBinaryReader.ReadByte(stream));
            Assert.Equal(-123456, StreamBinaryReader.ReadInt32(stream));
            Assert.Equal(1234567890123L, StreamBinaryReader.ReadInt64(stream));
            Assert.Equal(3.25, StreamBinaryReader.ReadDouble(stream));
            var readTime = StreamBinaryReader.ReadDateTime(stream);
            Assert.Equal(time.Ticks, readTime.Ticks);
            Assert.Equal(DateTimeKind.Utc, readTime.Kind);
            Assert.Equal("привет", StreamBinaryReader.ReadString(stream));
            Assert.Equal(longText, StreamBinaryReader.ReadString(stream));
        }

        [Fact]
        public void ReadingPastTheEndThrows()
        {
            var stream = new MemoryStream(new byte[] { 1, 2, 3 });

            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadInt32(stream));
            stream.Position = 3;
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadByte(stream));
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadInt64(stream));
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadDouble(stream));
        }
    }
}
