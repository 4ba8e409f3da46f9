/*
 * Writes two Quote records to the file named by the first argument as a gzip-compressed protobuf
 * archive with declared fields and a metadata entry, then reopens the file twice: once to print
 * the header and the records as Quote objects, and once to print the same records as DataRow
 * values. Each archive is disposed before the file is opened again, so the file is complete on
 * disk before anything reads it.
 */
using System;
using System.Data;
using System.IO;
using ProtoBuf;

namespace Garrino.Efir.Communication.Seriallization.Example
{
    [ProtoContract]
    public class Quote
    {
        [ProtoMember(1)]
        public string Symbol { get; set; }

        [ProtoMember(2)]
        public decimal Price { get; set; }

        [ProtoMember(3)]
        public int? Volume { get; set; }

        public override string ToString()
        {
            // A null Volume formats as empty text, so the second quote prints with nothing after
            // its price.
            return String.Format("{0} {1} {2}", this.Symbol, this.Price, this.Volume);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args[0];

            using (var stream = File.Create(path))
            using (var archive = ArrayArchive<Quote>.CreateNew(stream, ArrayArchiveVersion.ProtoBufGZip))
            {
                // Each field's order number matches the ProtoMember number of the property it
                // names.
                archive.Header.Fields.Add("Symbol", typeof(string), 1);
                archive.Header.Fields.Add("Price", typeof(decimal), 2);
                archive.Header.Fields.Add("Volume", typeof(int?), 3);
                archive.Header.Metadata["source"] = "example";
                archive.Write(new Quote { Symbol = "ABC", Price = 12.5m, Volume = 100 });
                archive.Write(new Quote { Symbol = "XYZ", Price = 7.25m });
            }

            using (var stream = File.OpenRead(path))
            using (var archive = ArrayArchive<Quote>.FromStream(stream))
            {
                Console.WriteLine("Version: {0}", archive.Header.Version);
                Console.WriteLine("Fields: {0}", archive.Header.Fields);
                foreach (var entry in archive.Header.Metadata)
                {
                    Console.WriteLine("Metadata: {0}={1}", entry.Key, entry.Value);
                }
                foreach (var quote in archive.ReadAll())
                {
                    Console.WriteLine("Object: {0}", quote);
                }
            }

            // Reading as DataRow builds its columns from the fields declared in the header above.
            using (var stream = File.OpenRead(path))
            using (var archive = ArrayArchive<DataRow>.FromStream(stream))
            {
                foreach (var row in archive.ReadAll())
                {
                    Console.WriteLine("Row: {0}", String.Join(" ", row.ItemArray));
                }
            }
        }
    }
}
