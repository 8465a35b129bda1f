/*
 * Reads a binary container from a stream: a fixed 32-byte header, then a counted run of
 * tag-length-value fields, leaving the stream positioned for the caller to read the content that
 * follows. Parse drives the sequence: CheckHeader validates the marker, picks the byte order and
 * gets the field count, then ReadTLVs calls ReadTLV once per field. The byte order found in the
 * header is stored in a field and used by every later ReadUInt32 call, so the header must be
 * checked before any field length is decoded. Recognised fields fill the key, IV and
 * content-length properties.
 */
using System;
using System.IO;
using System.Buffers.Binary;

namespace Harpocrates
{
    public class AAEFParser
    {
        /// <summary>
        /// Big-endian until CheckHeader sees a byte-order marker; ReadUInt32 reads this on every
        /// call.
        /// </summary>
        private Endian fileEndian = Endian.BigEndian;
        private byte[] sessionKey;
        private byte[] publicKey;
        private byte[] iv;
        /// <summary>
        /// Taken from header bytes 8 to 11; sets how many fields ReadTLVs reads.
        /// </summary>
        private int fieldCount = 0;
        /// <summary>
        /// Stays 0 unless a content field is seen, which makes Parse return false.
        /// </summary>
        private int contentLength = 0;
        /// <summary>
        /// The stream being parsed, kept open so callers can read the content through
        /// ContentStream.
        /// </summary>
        private Stream contentStream;
        public static int HEADER_LENGTH = 32;

        public byte[] SessionKey
        {
            get
            {
                return sessionKey;
            }
        }
        public byte[] PublicKey
        {
            get
            {
                return publicKey;
            }
        }
        public byte[] IV
        {
            get
            {
                return iv;
            }
        }
        public int ContentLength
        {
            get
            {
                return contentLength;
            }
        }
        public Stream ContentStream
        {
            get
            {
                return contentStream;
            }
        }

        public AAEFParser(string inputFile)
        {
            // The opened file is owned by this parser and is released only through Close.
            Parse(File.Open(inputFile, FileMode.Open, FileAccess.Read));
        }

        public AAEFParser(Stream input)
        {
            Parse(input);
        }

        public void Close()
        {
            contentStream.Close();
        }

        protected bool Parse(Stream input)
        {
            // Stored before any check, so ContentStream is set even when parsing fails.
            contentStream = input;

            // We need to parse the header first
            byte[] headerBuffer = new byte[HEADER_LENGTH];
            // With throwOnEndOfStream false, a stream shorter than 32 bytes gives a short count
            // instead of an exception.
            int headerLength = input.ReadAtLeast(headerBuffer, headerBuffer.Length, false);
            if (headerLength < headerBuffer.Length)
                return false;

            if(!CheckHeader(headerBuffer))
                return false;

            // With the header parsed (but still in the stream), read the TLVs
            ReadTLVs(input);

            // Check for a content length
            if (contentLength <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Bytes 4 and 5 choose the byte order: ff 00 means little-endian, 00 ff means big-endian,
        /// and any other pair rejects the header.
        /// </summary>
        protected bool CheckHeader(byte[] header)
        {
            // Check Tag
            if (header[0] != 'A' || header[1] != 'M' || header[2] != 'O' || header[3] != 'L')
                return false;

            // Check the byte order marker
            if (header[4] == 0xff && header[5] == 0x00)
                fileEndian = Endian.LittleEndian;
            else if (header[4] == 0x00 && header[5] == 0xff)
                fileEndian = Endian.BigEndian;
            else
                return false;

            // Get the count of TLV fields
            byte[] fieldCountBytes = new byte[4];
            // The count comes after the marker bytes and is decoded with the byte order chosen
            // just above.
            Array.Copy(header, 8, fieldCountBytes, 0, 4);
            fieldCount = (int)ReadUInt32(fieldCountBytes);

            return true;
        }

        protected bool ReadTLVs(Stream input)
        {
            for(int i = 0; i < fieldCount; i++)
                if (!ReadTLV(input))
                    return false;
            
            return true;
        }

        protected bool ReadTLV(Stream input)
        {
            // Read the TLV tag
            byte[] tagBytes = new byte[4];
            int headerLength = input.ReadAtLeast(tagBytes, tagBytes.Length, false);
            if (headerLength < tagBytes.Length)
                return false;

            // Read the TLV length
            byte[] lengthBytes = new byte[4];
            headerLength = input.ReadAtLeast(lengthBytes, lengthBytes.Length, false);
            if (headerLength < lengthBytes.Length)
                return false;
            // A length above int.MaxValue becomes negative after this cast, and ReadTagData then
            // returns null without reading.
            int tagLength = (int)ReadUInt32(lengthBytes);

            // Handle the TLV type
            if(tagBytes[0] == 0x00 && tagBytes[1] == 0x00 && tagBytes[2] == 0x4b && tagBytes[3] == 0x01)
            {
                sessionKey = ReadTagData(input, tagLength);
            }
            else if (tagBytes[0] == 0 && tagBytes[1] == 0x50 && tagBytes[2] == 0x4b && tagBytes[3] == 0)
            {
                publicKey = ReadTagData(input, tagLength);
            }
            else if (tagBytes[0] == 0 && tagBytes[1] == 0x49 && tagBytes[2] == 0x00 && tagBytes[3] == 0x56)
            {
                iv = ReadTagData(input, tagLength);
            }
            else if (tagBytes[0] == 0x65 && tagBytes[1] == 0x63 && tagBytes[2] == 0x64 && tagBytes[3] == 0x74)
            {
                // The content field's value is not read, so the stream is left at its first byte
                // and its length is recorded.
                contentLength = tagLength;
            }
            else
            {
                // Skip the value of a field with an unknown tag.
                ReadTagData(input, tagLength);
            }

            return true;
        }

        /// <summary>
        /// Reads exactly tagLength bytes. It returns null for a negative length, for a length
        /// larger than what remains in a seekable stream, or when fewer bytes arrive.
        /// </summary>
        protected byte[] ReadTagData(Stream input, int tagLength)
        {
            if (tagLength < 0)
                return null;
            // Checked before allocating, so an oversized length on a seekable stream does not
            // create a huge buffer.
            if (input.CanSeek && tagLength > input.Length - input.Position)
                return null;

            byte[] tdata = new byte[tagLength];
            int readLength = input.ReadAtLeast(tdata, tagLength, false);
            // A stream that ends early yields null, so the matching property becomes null.
            if (readLength < tagLength)
                return null;

            return tdata;
        }

        /// <summary>
        /// Decodes four bytes in the file's byte order: 00 00 00 05 gives 5 big-endian but 83886080
        /// little-endian.
        /// </summary>
        protected UInt32 ReadUInt32(byte[] bInt)
        {
            if (fileEndian == Endian.BigEndian)
                return BinaryPrimitives.ReadUInt32BigEndian(bInt.AsSpan());
            else
                return BinaryPrimitives.ReadUInt32LittleEndian(bInt.AsSpan());
        }
    }
}
