/*
 * Checks that StreamBinaryWriter and StreamBinaryReader round-trip bytes, integers, doubles, dates
 * and strings, that numbers are read whole even when the stream gives one byte per read, and that
 * reading past the end throws EndOfStreamException.
 */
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
            // A local time reads back with the same ticks but Kind Utc, so the tick count is kept
            // without conversion while the kind is not.
            var time = new DateTime(2026, 12, 13, 14, 15, 16, DateTimeKind.Local);
            // A 1500-character non-ASCII string checks long text alongside the short one.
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
        public void NumbersArrivingInPiecesAreReadWhole()
        {
            var stream = new MemoryStream();
            StreamBinaryWriter.WriteInt32(stream, -123456);
            StreamBinaryWriter.WriteInt64(stream, 1234567890123L);
            StreamBinaryWriter.WriteDouble(stream, 3.25);
            // TrickleStream serves the same bytes one at a time, so the reader must keep reading
            // until each value is complete.
            var trickle = new TrickleStream(stream.ToArray());

            Assert.Equal(-123456, StreamBinaryReader.ReadInt32(trickle));
            Assert.Equal(1234567890123L, StreamBinaryReader.ReadInt64(trickle));
            Assert.Equal(3.25, StreamBinaryReader.ReadDouble(trickle));
        }

        [Fact]
        public void ReadingPastTheEndThrows()
        {
            var stream = new MemoryStream(new byte[] { 1, 2, 3 });

            // Three bytes are too few for an Int32.
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadInt32(stream));
            // Moving to the end, whatever the failed read consumed, makes each following read
            // start with no bytes left.
            stream.Position = 3;
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadByte(stream));
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadInt64(stream));
            Assert.Throws<EndOfStreamException>(() => StreamBinaryReader.ReadDouble(stream));
        }

        /// <summary>
        /// Gives one byte for each read, as a network stream may.
        /// </summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data)
            {
            }

            /// <summary>
            /// Both Read overloads are capped, so the reader gets one byte whichever form it calls;
            /// a zero count still reads nothing.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 1));
            }

            public override int Read(Span<byte> buffer)
            {
                // Slicing to at most one element keeps an empty span empty.
                return base.Read(buffer.Slice(0, Math.Min(buffer.Length, 1)));
            }
        }
    }
}
