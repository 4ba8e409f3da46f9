/*
 * Wraps a caller-supplied stream as an archive of records: a text header followed by
 * protobuf-encoded records, which may be gzip-compressed. FromStream reads the header first and
 * picks the encoder from its version. CreateNew builds a fresh header that is written lazily,
 * either just before the first record or on Dispose, so a caller can still fill Header.Fields and
 * Header.Metadata until then. The generic class wraps a non-generic archive whose own header
 * writing is switched off. The outer object therefore writes the header once, while records pass
 * through the inner archive to the protobuf implementation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garrino.Efir.Communication.Seriallization
{
    /// <summary>
    /// Iterface type of archive
    /// </summary>
    public enum ArrayArchiveVersion
    {
        /// <summary>
        /// Records are length-prefixed protobuf messages written straight after the header.
        /// </summary>
        ProtoBuf,
        /// <summary>
        /// Same records, but passed through a gzip stream that starts after the uncompressed
        /// header.
        /// </summary>
        ProtoBufGZip,
    }

    /// <summary>
    /// Base (non templated) interface 
    /// </summary>
    public interface IArrayArchive:IDisposable
    {
        IEnumerable<Object> ReadAll();

        void Write(Object dto);
    }

    /// <summary>
    /// Base templated
    /// </summary>
    public interface IArrayArchive<TElement>:IArrayArchive where TElement:class 
    {
        new IEnumerable<TElement> ReadAll();

        void Write(TElement dto);
    }

    /// <summary>
    /// Not templated: typized list of Dtos
    /// </summary>
    public class ArrayArchive: IArrayArchive
    {
        public ArrayArchiveHeader Header { get; private set; }

        public Stream Stream { get; private set; }

        private readonly Type _dtoType;

        /// <summary>
        /// Encoder chosen from Header.Version; Dispose sets it to null so that a second Dispose
        /// does not dispose it again.
        /// </summary>
        protected IArrayArchive _implementation;

        /// <summary>
        /// True while the header still has to be written; it is cleared after writing so the header
        /// goes out once. Archives opened with FromStream set it to false because their header is
        /// already in the stream.
        /// </summary>
        internal Boolean DoWriteHeader=true;

        protected ArrayArchive(Stream stream, ArrayArchiveHeader header, IArrayArchive implementation, Type dtoType)
        {
            this.Stream = stream;
            this._implementation = implementation;
            this.Header = header;
            this._dtoType = dtoType;
        }

        /// <summary>
        /// Maps the header version to its encoder; both encoders receive the same stream and
        /// header, and the returned archive forwards reads and writes to that encoder.
        /// </summary>
        internal static ArrayArchive CreateArrayArchive(Stream stream, ArrayArchiveHeader header, Type dtoType)
        {
            IArrayArchive implementation=null;
            switch (header.Version)
            {
                case ArrayArchiveVersion.ProtoBuf:
                    {
                        implementation = new ProtobufArrayArchiveImpl(stream, header, dtoType);
                        break;
                    }
                case ArrayArchiveVersion.ProtoBufGZip:
                    {
                        implementation = new ProtobufGZipArrayArchiveImpl(stream, header, dtoType);
                        break;
                    }
            }
            var result = new ArrayArchive(stream, header, implementation, dtoType);
            return result;
        }
       
        public static ArrayArchive FromStream(Stream stream,Type dtoType)
        {
            // Consumes the header text up to its terminating zero byte, leaving the stream
            // positioned at the first record.
            ArrayArchiveHeader header=ArrayArchiveHeader.FromStream(stream);
            var result = ArrayArchive.CreateArrayArchive(stream, header, dtoType);
            result.DoWriteHeader = false;
            return result;
        }

        public static ArrayArchive CreateNew(Stream stream, ArrayArchiveVersion version, Type dtoType)
        {
            // The header starts with an empty field list and empty metadata; fill them before the
            // first Write or Dispose, since that is when it is serialized.
            ArrayArchiveHeader header=new ArrayArchiveHeader(version);
            var result=ArrayArchive.CreateArrayArchive(stream, header, dtoType);
            result.DoWriteHeader = true;
            return result;
        }

        public void Dispose()
        {
            // An archive that received no records still gets its header here, so an empty archive
            // can be read back.
            if (DoWriteHeader)
            {
                this.Header.Write(this.Stream);
                DoWriteHeader = false;
            }
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        public IEnumerable<object> ReadAll()
        {
            return this._implementation.ReadAll();
        }

        public void Write(object dto)
        {
            // The header must precede the records, so it is written just before the first record
            // reaches the encoder.
            if (DoWriteHeader)
            {
                this.Header.Write(this.Stream);
                DoWriteHeader = false;
            }
            this._implementation.Write(dto);
        }
    }

    /// <summary>
    /// Templated, typized ArrayArchive
    /// </summary>
    /// <typeparam name="TElement"></typeparam>
    public class ArrayArchive<TElement>: ArrayArchive, IArrayArchive<TElement> where TElement: class
    {
        private ArrayArchive(Stream stream, ArrayArchiveHeader header, IArrayArchive implementation):
            base(stream, header, implementation,typeof(TElement))
        { }

        static private ArrayArchive<TElement> CreateArrayArchive(Stream stream, ArrayArchiveHeader header)
        {
            // The inner archive never writes the header; the outer instance does, so the header
            // reaches the stream only once.
            var implementation = ArrayArchive.CreateArrayArchive(stream, header, typeof(TElement));
            implementation.DoWriteHeader = false;
            var result = new ArrayArchive<TElement>(stream, header, implementation);
            return result;
        }

        public static ArrayArchive<TElement> FromStream(Stream stream)
        {
            ArrayArchiveHeader header = ArrayArchiveHeader.FromStream(stream);
            var result = ArrayArchive<TElement>.CreateArrayArchive(stream, header);
            result.DoWriteHeader = false;
            return result;
        }

        /// <summary>
        /// Change version of stream
        /// </summary>
        /// <param name="stream">Input stream</param>
        /// <param name="version"></param>
        public static ArrayArchive<TElement> CreateNew(Stream stream, ArrayArchiveVersion version)
        {
            var header = new ArrayArchiveHeader(version);
            var result = ArrayArchive<TElement>.CreateArrayArchive(stream, header);
            result.DoWriteHeader = true;
            return result;
        }

        public new IEnumerable<TElement> ReadAll()
        {
            // Cast is lazy, so an element that is not a TElement throws InvalidCastException
            // during enumeration, not at this call.
            return base.ReadAll().Cast<TElement>();
        }

        public void Write(TElement dto)
        {
            // Goes through the base Write so that a pending header is written before the first
            // record.
            base.Write(dto);
        }
    }
}
