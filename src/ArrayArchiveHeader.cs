/*
 * Serializes and parses the archive header. The header is a block of key=value lines, UTF-8
 * encoded and ended by a zero byte, that precedes the records. $VERSION selects the encoder,
 * $FIELDS holds the field list text, and every other key goes into Metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrino.Efir.Communication.Seriallization
{
    /// <summary>
    /// Text header of archive
    /// </summary>
    public class ArrayArchiveHeader
    {
        // VERSION OF FILE (example $VERSION=ProtoBufGZip)
        public ArrayArchiveVersion Version { get; private set; }

        /// <summary>
        /// Fields of archive (here   name:type:order)
        /// </summary>
        public ArrayArchiveFieldCollecton Fields { get; private set; }

        /// <summary>
        /// Metadata
        /// </summary>
        public ArrayArchiveHeaderMetadata Metadata { get; private set; }

        private ArrayArchiveHeader()
        {
            this.Fields = new ArrayArchiveFieldCollecton();
            this.Metadata = new ArrayArchiveHeaderMetadata();
        }

        public ArrayArchiveHeader(ArrayArchiveVersion version):this()
        {
            this.Version = version;
        }

        public void Write(Stream stream)
        {
            var sb = new StringBuilder(1024);
            // Lines end with a carriage return; FromStream also splits on line feeds, so either
            // line ending parses.
            sb.AppendFormat("$VERSION={0}\r", Version);
            sb.AppendFormat("$FIELDS={0}\r", this.Fields.AsStringOfNames);

            // A metadata key equal to $VERSION or $FIELDS would be read back as that entry rather
            // than as metadata.
            foreach (var el in Metadata)
            {
                sb.AppendFormat("{0}={1}\r", el.Key, el.Value);
            }

            // The zero byte that WriteString appends marks where the header ends and the records
            // begin.
            StreamBinaryWriter.WriteString(stream, sb.ToString());
        }

        public static ArrayArchiveHeader FromStream(Stream stream)
        {
            string headerString = StreamBinaryReader.ReadString(stream);
            var result = new ArrayArchiveHeader();
            // Blank lines disappear because empty entries are removed.
            var headerParameters=headerString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var parm in headerParameters)
            {
                // Splits at the first '=' only, so values may themselves contain '='. A line with
                // no '=', or with an empty value, yields fewer than two parts and is skipped.
                var keyvalue = parm.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (keyvalue.Length == 2)
                {
                    switch (keyvalue[0])
                    {
                        case "$VERSION":
                            {
                                // Enum.Parse throws ArgumentException for a name that is not an
                                // ArrayArchiveVersion member.
                                result.Version = (ArrayArchiveVersion)Enum.Parse(typeof(ArrayArchiveVersion), keyvalue[1]);
                            }
                            break;
                        case "$FIELDS":
                            {
                                result.Fields = ArrayArchiveFieldCollecton.FromStringOfNames(keyvalue[1]);
                            }
                            break;
                        default:
                            {
                                // Dictionary.Add throws ArgumentException if the same key appears
                                // twice in the header.
                                result.Metadata.Add(keyvalue[0], keyvalue[1]);
                            }
                            break;
                    }
                }
            }
            return result;

        }
    }

    public class ArrayArchiveHeaderMetadata:Dictionary<string, string>
    {
    }
}
