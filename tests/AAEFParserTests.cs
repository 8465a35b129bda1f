/*
 * Builds AAEF byte images in memory and checks that AAEFParser, opened on a path or on a stream,
 * reads the session key, public key, IV and content length in either byte order. It also checks
 * that the parser stops the stream at the content and that Close shuts that stream. The failure
 * cases corrupt the header, drop the ecdt field or cut a field short, then check that
 * ContentLength stays zero or SessionKey is null.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using Xunit;

namespace Harpocrates.Tests
{
    public class AAEFParserTests
    {
        private static readonly byte[] Key = { 1, 2, 3 };
        private static readonly byte[] Public = { 4, 5 };
        private static readonly byte[] Iv = { 6, 7, 8, 9 };
        private static readonly byte[] Content = { 0xde, 0xad, 0xbe, 0xef };

        // Header, session key, a field with an unknown tag, public key, IV and (unless left out) the ecdt field followed by the content.
        private static byte[] Aaef(bool little, bool withEcdt = true)
        {
            // Every length and the header's field count pass through this helper, so all integers
            // follow the byte order that the header's mark declares.
            byte[] UInt(int value)
            {
                byte[] bytes = new byte[4];
                if (little)
                    BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
                else
                    BinaryPrimitives.WriteInt32BigEndian(bytes, value);
                return bytes;
            }

            byte[] header = new byte[32];
            "AMOL"u8.CopyTo(header);
            // Bytes 4 and 5 are the byte-order mark: ff 00 for little-endian and 00 ff for
            // big-endian; the fault case sets byte 5 to fe, so neither pattern matches.
            header[4] = little ? (byte)0xff : (byte)0x00;
            header[5] = little ? (byte)0x00 : (byte)0xff;
            // The field count at offset 8 is five with the ecdt field and four without it; all
            // other header bytes stay zero.
            UInt(withEcdt ? 5 : 4).CopyTo(header, 8);

            // Each field is a 4-byte tag, a 4-byte length and that many value bytes, so the
            // session key field takes 4 + 4 + 3 = 11 bytes.
            byte[] file = header
                .Concat(new byte[] { 0x00, 0x00, 0x4b, 0x01 }).Concat(UInt(Key.Length)).Concat(Key)
                .Concat("XTRA"u8.ToArray()).Concat(UInt(2)).Concat(new byte[] { 0xaa, 0xbb })
                .Concat(new byte[] { 0x00, 0x50, 0x4b, 0x00 }).Concat(UInt(Public.Length)).Concat(Public)
                .Concat(new byte[] { 0x00, 0x49, 0x00, 0x56 }).Concat(UInt(Iv.Length)).Concat(Iv)
                .ToArray();
            return withEcdt ? file.Concat("ecdt"u8.ToArray()).Concat(UInt(Content.Length)).Concat(Content).ToArray() : file;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ParsesFileByPathInEitherByteOrder(bool little)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Aaef(little));

            AAEFParser parser = new AAEFParser(path);

            Assert.Equal(Key, parser.SessionKey);
            Assert.Equal(Public, parser.PublicKey);
            Assert.Equal(Iv, parser.IV);
            Assert.Equal(Content.Length, parser.ContentLength);
            // After Close the content stream can no longer be read, which shows the parser shuts
            // the file stream it opened itself.
            parser.Close();
            Assert.False(parser.ContentStream.CanRead);
            File.Delete(path);
        }

        [Fact]
        public void ParsesOpenStreamLeavingItAtContentAndCloseClosesIt()
        {
            MemoryStream input = new MemoryStream(Aaef(true));
            AAEFParser parser = new AAEFParser(input);

            Assert.Equal(Key, parser.SessionKey);
            Assert.Equal(Public, parser.PublicKey);
            Assert.Equal(Iv, parser.IV);
            byte[] content = new byte[parser.ContentLength];
            // This read returns the content only if construction left the stream exactly at the
            // start of the content.
            Assert.Equal(content.Length, parser.ContentStream.Read(content, 0, content.Length));
            Assert.Equal(Content, content);
            parser.Close();
            Assert.False(input.CanRead);
        }

        [Theory]
        [InlineData("short header")]
        [InlineData("tag")]
        [InlineData("byte-order mark")]
        [InlineData("no ecdt")]
        public void RefusedFileLeavesContentLengthZero(string fault)
        {
            byte[] file = Aaef(false, fault != "no ecdt");
            if (fault == "short header")
                file = file.Take(31).ToArray();
            else if (fault == "tag")
                file[3] = (byte)'X';
            else if (fault == "byte-order mark")
                file[5] = 0xfe;

            Assert.Equal(0, new AAEFParser(new MemoryStream(file)).ContentLength);
        }

        [Fact]
        public void FieldRunningPastEndLeavesPropertyNull()
        {
            // Cut inside the session key's value.
            byte[] file = Aaef(false).Take(32 + 8 + Key.Length - 1).ToArray();

            Assert.Null(new AAEFParser(new MemoryStream(file)).SessionKey);
        }
    }
}
