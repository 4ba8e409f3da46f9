/*
 * Checks ArrayArchive round trips: items written with the generic or the Type-based factory come
 * back in order as objects, in both the plain and gzip formats, and can also be read as DataRow
 * values typed by the header's fields. Other cases pin down the gzip layout, the refusal of null
 * items, of unsupported field types and of DataRow writing, and that the header, with its fields
 * and metadata, is stored even when no item is written. Most tests build a MemoryStream through
 * WriteItems, which rewinds it so the reading archive starts at the header.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ProtoBuf;
using Xunit;

namespace Garrino.Efir.Communication.Seriallization.Tests
{
    [ProtoContract]
    public class Item
    {
        [ProtoMember(1)]
        public int Id { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public int? Count { get; set; }

        [ProtoMember(4)]
        public string Note { get; set; }
    }

    public class ArrayArchiveTests
    {
        /// <summary>
        /// The second item has Id zero and no Count, so each round trip checks that a zero and a
        /// null come back as written.
        /// </summary>
        private static readonly Item[] Items =
        {
            new Item { Id = 1, Name = "one", Count = 10, Note = "a" },
            new Item { Id = 0, Name = "two", Note = "b" },
            new Item { Id = 3, Name = "three", Count = 30, Note = "c" },
        };

        private static MemoryStream WriteItems(ArrayArchiveVersion version, bool declareFields = false)
        {
            var stream = new MemoryStream();
            using (var archive = ArrayArchive<Item>.CreateNew(stream, version))
            {
                // Without declared fields the header carries none, which the tests that read
                // objects don't need.
                if (declareFields)
                {
                    archive.Header.Fields.Add("Id", typeof(int), 1);
                    archive.Header.Fields.Add("Name", typeof(string), 2);
                    archive.Header.Fields.Add("Count", typeof(int?), 3);
                }
                foreach (var item in Items)
                {
                    archive.Write(item);
                }
            }
            // Setting the position relies on disposing the archive leaving the stream open;
            // rewinding lets FromStream start at the header.
            stream.Position = 0;
            return stream;
        }

        private static void AssertItems(Item[] actual)
        {
            // Comparing tuples of all four properties checks order and every value, including
            // Note, which the DataRow test leaves undeclared.
            Assert.Equal(Items.Select(x => (x.Id, x.Name, x.Count, x.Note)), actual.Select(x => (x.Id, x.Name, x.Count, x.Note)));
        }

        [Fact]
        public void PlainArchiveReadsItemsBackInOrder()
        {
            var stream = WriteItems(ArrayArchiveVersion.ProtoBuf);

            using (var archive = ArrayArchive<Item>.FromStream(stream))
            {
                Assert.Equal(ArrayArchiveVersion.ProtoBuf, archive.Header.Version);
                AssertItems(archive.ReadAll().ToArray());
            }
        }

        [Fact]
        public void GZipArchiveKeepsHeaderPlainAndCompressesItems()
        {
            var stream = WriteItems(ArrayArchiveVersion.ProtoBufGZip);

            var bytes = stream.ToArray();
            // The test expects the header as text that ends at the first zero byte.
            var headerEnd = Array.IndexOf(bytes, (byte)0);
            Assert.StartsWith("$VERSION=ProtoBufGZip\r", Encoding.UTF8.GetString(bytes, 0, headerEnd));
            // The gzip magic bytes right after that zero show that only the items are compressed.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, bytes.Skip(headerEnd + 1).Take(2));

            using (var archive = ArrayArchive<Item>.FromStream(stream))
            {
                AssertItems(archive.ReadAll().ToArray());
            }
        }

        [Fact]
        public void GZipArchiveRefusesNull()
        {
            using (var archive = ArrayArchive<Item>.CreateNew(new MemoryStream(), ArrayArchiveVersion.ProtoBufGZip))
            {
                Assert.Throws<ArgumentNullException>(() => archive.Write(null));
            }
        }

        [Fact]
        public void UntypedArchiveReadsObjectsOfTheGivenType()
        {
            var stream = new MemoryStream();
            // The non-generic factory takes the item type as a Type, and ReadAll yields plain
            // objects, hence the Cast below.
            using (IArrayArchive archive = ArrayArchive.CreateNew(stream, ArrayArchiveVersion.ProtoBuf, typeof(Item)))
            {
                foreach (var item in Items)
                {
                    archive.Write(item);
                }
            }
            stream.Position = 0;

            using (IArrayArchive archive = ArrayArchive.FromStream(stream, typeof(Item)))
            {
                AssertItems(archive.ReadAll().Cast<Item>().ToArray());
            }
        }

        [Theory]
        [InlineData(ArrayArchiveVersion.ProtoBuf)]
        [InlineData(ArrayArchiveVersion.ProtoBufGZip)]
        public void ItemsReadAsDataRowsTypedByHeaderFields(ArrayArchiveVersion version)
        {
            // Note (field 4) is not declared in the header and is skipped
            var stream = WriteItems(version, declareFields: true);

            using (var archive = ArrayArchive<DataRow>.FromStream(stream))
            {
                var rows = archive.ReadAll().ToArray();
                var columns = rows[0].Table.Columns;
                Assert.Equal(new[] { "Id", "Name", "Count" }, columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // The declared int? field yields a plain int column, and the second item's missing
                // Count comes back as DBNull while its zero Id stays 0.
                Assert.Equal(new[] { typeof(int), typeof(string), typeof(int) }, columns.Cast<DataColumn>().Select(c => c.DataType));
                Assert.Equal(new object[] { 1, "one", 10 }, rows[0].ItemArray);
                Assert.Equal(new object[] { 0, "two", DBNull.Value }, rows[1].ItemArray);
                Assert.Equal(new object[] { 3, "three", 30 }, rows[2].ItemArray);
            }
        }

        [Fact]
        public void DataRowReaderRefusesUnsupportedFieldTypeAndWriting()
        {
            var stream = new MemoryStream();
            using (var archive = ArrayArchive<Item>.CreateNew(stream, ArrayArchiveVersion.ProtoBuf))
            {
                archive.Header.Fields.Add("Name", typeof(byte[]), 2);
                archive.Write(Items[0]);
            }
            stream.Position = 0;

            using (var archive = ArrayArchive.FromStream(stream, typeof(DataRow)))
            {
                // ToArray forces enumeration, so an error raised while reading rows surfaces
                // inside the Throws lambda; the header declares Name as byte[], which the DataRow
                // reader refuses.
                Assert.Throws<NotSupportedException>(() => archive.ReadAll().ToArray());
            }

            using (var archive = ArrayArchive<DataRow>.CreateNew(new MemoryStream(), ArrayArchiveVersion.ProtoBuf))
            {
                var table = new DataTable();
                // Writing a row is refused as well, even a row from an empty table.
                Assert.Throws<NotSupportedException>(() => archive.Write(table.NewRow()));
            }
        }

        [Theory]
        [InlineData(ArrayArchiveVersion.ProtoBuf)]
        [InlineData(ArrayArchiveVersion.ProtoBufGZip)]
        public void HeaderIsWrittenAtDisposeForEmptyArchiveAndReadBack(ArrayArchiveVersion version)
        {
            var stream = new MemoryStream();
            // No item is written, so only dispose can store the header that is checked below.
            using (var archive = ArrayArchive<Item>.CreateNew(stream, version))
            {
                archive.Header.Fields.Add("Id", typeof(int), 1);
                archive.Header.Fields.Add("Count", typeof(int?), 3);
                archive.Header.Metadata["source"] = "tests";
            }
            stream.Position = 0;

            using (var archive = ArrayArchive<Item>.FromStream(stream))
            {
                Assert.Equal(version, archive.Header.Version);
                // Fields print as Name:Type:Order joined by commas, with a nullable type shown
                // with a trailing question mark.
                Assert.Equal("Id:System.Int32:1,Count:System.Int32?:3", archive.Header.Fields.ToString());
                // Unlike DataRow columns, the header fields keep int? when read back.
                Assert.Equal(new[] { typeof(int), typeof(int?) }, archive.Header.Fields.Select(f => f.Type));
                Assert.Equal(new[] { 1, 3 }, archive.Header.Fields.Select(f => f.Order));
                Assert.Equal("tests", archive.Header.Metadata["source"]);
                Assert.Empty(archive.ReadAll());
            }
        }
    }
}
