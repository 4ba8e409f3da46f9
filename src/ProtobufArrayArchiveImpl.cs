/*
 * Encodes and decodes archive records with protobuf-net, each record being a message with a
 * four-byte length prefix. The plain implementation delegates to one of two private
 * reader/writers, chosen by element type. DataRow elements are decoded field by field into rows of
 * a DataTable built from the header's field list, while any other type goes through protobuf-net's
 * type model. The gzip implementation lazily wraps the shared stream in one GZipStream per
 * direction and hands it to a plain implementation, closing those wrappers on Dispose. The generic
 * subclasses only cast results and forward writes.
 */
using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Garrino.Efir.Communication.Seriallization
{
    /// <summary>
    /// Basic tuned ProtoBuf implementation of ArrayArchive
    /// </summary>
    internal class ProtobufArrayArchiveImpl : IArrayArchive
    {
        /// <summary>
        /// Read and written by the reader/writer; the gzip implementation also closes it through
        /// this field.
        /// </summary>
        internal readonly Stream Stream;

        private readonly ArrayArchiveHeader _header;

        private readonly Type _dtoType;

        /// <summary>
        /// Specialized reader/writer - if data is DataRow - supports workign with strictly type DataRow. 
        /// Else - use universal way of prootbuf.
        /// </summary>
        private readonly IReaderWriter _readerWriter;

        public ProtobufArrayArchiveImpl(Stream stream, ArrayArchiveHeader header, Type dtoType)
        {
            this.Stream = stream;
            this._header = header;
            this._dtoType = dtoType;
            // DataRow elements are decoded with the header's field list rather than through the
            // type model.
            if (dtoType == typeof(DataRow))
            {
                this._readerWriter = new DataRowReaderWriter(this._header);
            }
            else
            {
                this._readerWriter = new DTOReaderWriter(this._header);
            }
        }

        public IEnumerable<object> ReadAll()
        {
            return this._readerWriter.ReadAll(this.Stream, this._dtoType);
        }

        public void Write(object dto)
        {
            this._readerWriter.Write(dto,Stream);
        }

        public void Dispose()
        {
            // Only flushes; the stream itself stays open.
            Stream.Flush();
        }

        private class DTOReaderWriter : IReaderWriter
        {
            private readonly ArrayArchiveHeader _header;

            public DTOReaderWriter(ArrayArchiveHeader header)
            {
                _header = header;
            }

            public IEnumerable<object> ReadAll(Stream stream, Type dtoType)
            {
                // Created on the first pass and reused for every record; it maps any field number
                // to dtoType.
                Serializer.TypeResolver resolver = null;

                for (;;)
                {
                    Type resolveType(int i) { return dtoType; }
                    if(resolver == null) { resolver = new Serializer.TypeResolver(resolveType); }

                    // This method is an iterator, so the stream is read only while the caller
                    // enumerates. A second enumeration continues from the current position. At end
                    // of stream the call returns null, which ends the sequence.
                    var result = RuntimeTypeModel.Default.DeserializeWithLengthPrefix(stream, null, dtoType,
                                                                                    PrefixStyle.Fixed32, 0,
                                                                                    resolver);
                    if (result == null)
                    {
                        break;
                    }

                    yield return result;
                }

            }

            public void Write(object dto, Stream stream)
            {
                // PrefixStyle.Fixed32 writes a four-byte length before the message, matching the
                // prefix that ReadAll expects.
                Serializer.NonGeneric.SerializeWithLengthPrefix(stream, dto, PrefixStyle.Fixed32, 0);
            }
        }

        class DataRowReaderWriter : IReaderWriter
        {
            private readonly ArrayArchiveHeader _header;

            public DataRowReaderWriter(ArrayArchiveHeader header)
            {
                _header = header;
            }

            public IEnumerable<object> ReadAll(Stream stream,Type type)
            {
                // Every row yielded by one enumeration belongs to this single table and stays in
                // its Rows collection.
                var dt = new DataTable();

                    //мапинг порядка колонок к индексам колонок
                Dictionary<int, int> orderToIndexMapping = new Dictionary<int, int>(_header.Fields.Count);
                // Builds one column per header field, in header order, and records which column
                // each field number lands in. For example, fields with orders 3 and 1 at positions
                // 0 and 1 give the mapping {3→0, 1→1}.
                for (int i = 0; i < _header.Fields.Count; i++)
                {
                    var field = _header.Fields[i];
                    orderToIndexMapping[field.Order] = i;
                    var fieldType = field.Type;
                    // DataColumn does not accept Nullable<T>, so an int? field becomes an int
                    // column.
                    if (field.Type.IsGenericType && field.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        fieldType = field.Type.GetGenericArguments()[0];
                    }
                    dt.Columns.Add(field.Name, fieldType);
                }

                // ToDictionary throws ArgumentException if two fields share an order, so orders
                // must be unique.
                var orderFieldsMap = _header.Fields.ToDictionary(k => k.Order, v => v);

                // A single buffer is reused for every record; Rows.Add copies it into the new row.
                var values = new object[_header.Fields.Count];

                for (; ; )
                {
                    // Reads the four-byte length of the next record; a negative result means the
                    // stream ended before another prefix.
                    int len = ProtoReader.ReadLengthPrefix(stream, true, PrefixStyle.Fixed32, out int fieldNumber);
                    if (len < 0)
                        yield break;

                    // Resets each slot so that a field absent from this record gets 0 for plain
                    // value types and null for strings. Nullable types also get null, because
                    // Activator.CreateInstance returns null for them.
                    for (int i = 0; i < _header.Fields.Count; i++)
                    {
                        var field = _header.Fields[i];
                        values[i] = field.Type.IsValueType ? Activator.CreateInstance(field.Type) : null;
                    }

                    // A zero-length record carries no fields and becomes a row of defaults.
                    if (len > 0)
                    {
                        // The reader is limited to len bytes, so ReadFieldHeader returns 0 at the
                        // end of this record instead of reading into the next one.
                        using (var reader = new ProtoReader(stream, null, null, len))
                        {
                            for (;;)
                            {
                                var num = reader.ReadFieldHeader();
                                if (num == 0) break;
                                // Field numbers that are not in the header are skipped, so extra
                                // fields in the data are ignored.
                                if (orderFieldsMap.ContainsKey(num))
                                {
                                    var field = orderFieldsMap[num];
                                    object val;
                                    // Picks the wire decoder from the declared type. T and T?
                                    // share one branch, Char is read as a 16-bit integer, and any
                                    // other type raises NotSupportedException.
                                    if (field.Type == typeof(string))
                                        val = reader.ReadString();
                                    else if ((field.Type == typeof(Int64)) || (field.Type == typeof(Int64?)))
                                        val = reader.ReadInt64();
                                    else if ((field.Type == typeof(Int32)) || (field.Type == typeof(Int32?)))
                                        val = reader.ReadInt32();
                                    else if ((field.Type == typeof(Int16)) || (field.Type == typeof(Int16?)))
                                        val = reader.ReadInt16();
                                    else if ((field.Type == typeof(Decimal)) || (field.Type == typeof(Decimal?)))
                                        val = BclHelpers.ReadDecimal(reader);
                                    else if ((field.Type == typeof(Double)) || (field.Type == typeof(Double?)))
                                        val = reader.ReadDouble();
                                    else if ((field.Type == typeof(Single)) || (field.Type == typeof(Single?)))
                                        val = reader.ReadSingle();
                                    else if ((field.Type == typeof(Boolean)) || (field.Type == typeof(Boolean?)))
                                        val = reader.ReadBoolean();
                                    else if ((field.Type == typeof(DateTime)) || (field.Type == typeof(DateTime?)))
                                        val = BclHelpers.ReadDateTime(reader);
                                    else if ((field.Type == typeof(TimeSpan)) || (field.Type == typeof(TimeSpan?)))
                                        val = BclHelpers.ReadTimeSpan(reader);
                                    else if ((field.Type == typeof(Guid)) || (field.Type == typeof(Guid?)))
                                        val = BclHelpers.ReadGuid(reader);
                                    else if ((field.Type == typeof(UInt64)) || (field.Type == typeof(UInt64?)))
                                        val = reader.ReadUInt64();
                                    else if ((field.Type == typeof(UInt32)) || (field.Type == typeof(UInt32?)))
                                        val = reader.ReadUInt32();
                                    else if ((field.Type == typeof(UInt16)) || (field.Type == typeof(UInt16?)))
                                        val = reader.ReadUInt16();
                                    else if ((field.Type == typeof(Byte)) || (field.Type == typeof(Byte?)))
                                        val = reader.ReadByte();
                                    else if ((field.Type == typeof(SByte)) || (field.Type == typeof(SByte?)))
                                        val = reader.ReadSByte();
                                    else if ((field.Type == typeof(Char)) || (field.Type == typeof(Char?)))
                                        val = (Char)reader.ReadInt16();
                                    else
                                        throw new NotSupportedException("this item is not supported!");
                                    // Stores the value in the column that this field number was
                                    // mapped to.
                                    values[orderToIndexMapping[num]] = val;
                                }
                                else
                                    reader.SkipField();
                            }
                        }
                    }

                    // Rows.Add appends the row to dt and returns it, so each yielded row is
                    // already attached to the table.
                    var result = dt.Rows.Add(values);
                    yield return result;
                }
            }

            public void Write(object dto, Stream stream)
            {
                // This path only reads; writing a DataRow throws.
                throw new NotSupportedException();
            }
        }

        interface IReaderWriter
        {
            IEnumerable<Object> ReadAll(Stream stream, Type type);

            void Write(object dto, Stream stream);
        }
    }

    /// <summary>
    /// Typed view: ReadAll casts each element to TElement, and Write forwards to the untyped Write.
    /// </summary>
    internal class ProtobufArrayArchiveImpl<TElement> : ProtobufArrayArchiveImpl, IArrayArchive<TElement> 
        where TElement:class 
    {
        public ProtobufArrayArchiveImpl(Stream stream, ArrayArchiveHeader header) : base(stream, header, typeof(TElement))
        {
        }

        public new IEnumerable<TElement> ReadAll()
        {
            return base.ReadAll().Cast<TElement>();
        }

        public void Write(TElement dto)
        {
            base.Write(dto);
        }
    }

    internal class ProtobufGZipArrayArchiveImpl : IArrayArchive
    {

        /// <summary>
        /// final compressed stream
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// Header of archive
        /// </summary>
        private readonly ArrayArchiveHeader _header;

        /// <summary>
        /// Type of readed/writted objects
        /// </summary>
        private readonly Type _dtoType;

        /// <summary>
        /// Created on the first ReadAll and the first Write respectively, each around its own
        /// GZipStream over the same underlying stream.
        /// </summary>
        private ProtobufArrayArchiveImpl _reader;
        private ProtobufArrayArchiveImpl _writer;

        public ProtobufGZipArrayArchiveImpl(Stream stream, ArrayArchiveHeader header, Type dtoType)
        {
            this._stream = stream;
            this._header = header;
            this._dtoType = dtoType;
        }

        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                // Closing the GZipStream ends decompression; it was opened with leaveOpen set to
                // true, so the underlying stream stays open.
                _reader.Stream.Close();
                _reader = null;
            }

            if (_writer != null)
            {
                _writer.Dispose();
                // Closing the compressing GZipStream writes its remaining compressed data; until
                // then the compressed output is incomplete.
                _writer.Stream.Close();
                _writer = null;
            }
        }

        public IEnumerable<object> ReadAll()
        {
            if (_reader == null)
            {
                // The third argument leaves _stream open when this GZipStream closes. Reading
                // starts at the stream's current position, which after FromStream is just past the
                // header.
                _reader = new ProtobufArrayArchiveImpl(new GZipStream(this._stream, CompressionMode.Decompress, true),
                                   _header, _dtoType);
            }
            return _reader.ReadAll();
        }

        public void Write(object dto)
        {
            // A null dto is rejected before its runtime type is used to create the writer.
            if (dto == null)
                throw new ArgumentNullException("dto", "dto cannot be null");
            if (_writer == null)
            {
                // The writer's element type comes from the first record's runtime type.
                _writer = new ProtobufArrayArchiveImpl(new GZipStream(this._stream, CompressionMode.Compress, true),
                                  _header, dto.GetType());
            }

            _writer.Write(dto);
            
        }


    }

    internal class ProtobufGZipArrayArchiveImpl<TElement> : ProtobufGZipArrayArchiveImpl, IArrayArchive<TElement>
        where TElement : class
    {
        public ProtobufGZipArrayArchiveImpl(Stream stream, ArrayArchiveHeader header) : base(stream, header, typeof(TElement))
        {
        }

        public new IEnumerable<TElement> ReadAll()
        {
            return base.ReadAll().Cast<TElement>();
        }

        public void Write(TElement dto)
        {
            base.Write(dto);
        }
    }
}
