/*
 * Builds NBT byte streams in memory with small big-endian helpers and parses them with NBTFile,
 * either from a byte array or from a temporary file on disk (plain or gzip-compressed). The tests
 * then walk the resulting tag tree through getData, getChildren, getTagType and getValue, and look
 * values up by slash-separated path with read and readTag. The helpers nest: Be gives fixed-width
 * integers, Str adds a length prefix to UTF-8 text, Tag adds a type byte and a name, Compound adds
 * the end byte, and Root wraps everything in an unnamed compound. The shared Level tree is used by
 * the path test and the re-init test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NBTLib;
using Xunit;

namespace NBTLib.Tests
{
    public class NBTFileTests
    {
        //Big-endian NBT writer: a named tag is its type byte, its name and its payload
        static byte[] Cat(params byte[][] aParts) => aParts.SelectMany(p => p).ToArray();
        /// <summary>
        /// Bytes come out most significant first, and the byte cast keeps the low 8 bits of each
        /// shift, so negatives come out in two's complement. For example, Be(12, 4) shifts by 24,
        /// 16, 8 and 0 to give 0,0,0,12, and Be(-2, 2) gives 0xFF,0xFE.
        /// </summary>
        static byte[] Be(long lValue, int iCount) => Enumerable.Range(0, iCount).Select(i => (byte)(lValue >> (8 * (iCount - 1 - i)))).ToArray();
        /// <summary>
        /// The 2-byte prefix counts UTF-8 bytes, not characters: "héllo" is 5 characters but 6
        /// bytes, because é takes two.
        /// </summary>
        static byte[] Str(string s) => Cat(Be(Encoding.UTF8.GetByteCount(s), 2), Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// The payload is appended without any framing, so list and array payloads must carry their
        /// own element counts.
        /// </summary>
        static byte[] Tag(NBTTag.TagType iType, string sName, params byte[][] aPayload) => Cat(new[] { (byte)iType }, Str(sName), Cat(aPayload));
        /// <summary>
        /// With no children this is just the single 0 end byte, which makes an empty compound.
        /// </summary>
        static byte[] Compound(params byte[][] aChildren) => Cat(Cat(aChildren), new byte[] { 0 });
        static byte[] Root(params byte[][] aChildren) => Tag(NBTTag.TagType.TAG_Compound, "", Compound(aChildren));

        /// <summary>
        /// Root holds a compound named Data, which holds the int SpawnX = 12 and the string
        /// LevelName = "World".
        /// </summary>
        static readonly byte[] Level = Root(Tag(NBTTag.TagType.TAG_Compound, "Data",
            Compound(Tag(NBTTag.TagType.TAG_Int, "SpawnX", Be(12, 4)), Tag(NBTTag.TagType.TAG_String, "LevelName", Str("World")))));

        /// <summary>
        /// Both runs check the same values, so reading must give the same tree whether or not the
        /// file is gzip-compressed.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadsScalarsFromFile(bool blCompressed)
        {
            // A byte of 200 must come back as unsigned 200, and -5000000000 needs all 8 bytes of
            // the long.
            byte[] aBytes = Root(
                Tag(NBTTag.TagType.TAG_Byte, "b", new byte[] { 200 }),
                Tag(NBTTag.TagType.TAG_Short, "s", Be(-2, 2)),
                Tag(NBTTag.TagType.TAG_Int, "i", Be(100000, 4)),
                Tag(NBTTag.TagType.TAG_Long, "l", Be(-5000000000, 8)),
                Tag(NBTTag.TagType.TAG_Float, "f", Be(BitConverter.SingleToInt32Bits(1.5f), 4)),
                Tag(NBTTag.TagType.TAG_Double, "d", Be(BitConverter.DoubleToInt64Bits(-0.25), 8)),
                Tag(NBTTag.TagType.TAG_String, "one", Str("x")),
                Tag(NBTTag.TagType.TAG_String, "empty", Str("")),
                Tag(NBTTag.TagType.TAG_String, "text", Str("héllo")));
            string sPath = Path.GetTempFileName();
            try
            {
                if (blCompressed)
                {
                    // The gzip stream is disposed before the file stream, which writes out the
                    // compressed trailer before NBTFile opens the path.
                    using (var oFile = File.Create(sPath))
                    using (var oGzip = new GZipStream(oFile, CompressionMode.Compress))
                        oGzip.Write(aBytes, 0, aBytes.Length);
                }
                else File.WriteAllBytes(sPath, aBytes);

                var oFileNbt = new NBTFile(sPath);
                // read returns object, so Assert.Equal compares boxed values and also checks the
                // exact CLR type: an int 200 here would fail.
                Assert.Equal((byte)200, oFileNbt.read("b"));
                Assert.Equal((short)-2, oFileNbt.read("s"));
                Assert.Equal(100000, oFileNbt.read("i"));
                Assert.Equal(-5000000000L, oFileNbt.read("l"));
                Assert.Equal(1.5f, oFileNbt.read("f"));
                Assert.Equal(-0.25, oFileNbt.read("d"));
                Assert.Equal("x", oFileNbt.read("one"));
                Assert.Equal("", oFileNbt.read("empty"));
                Assert.Equal("héllo", oFileNbt.read("text"));
            }
            finally { File.Delete(sPath); }
        }

        [Fact]
        public void ReadsArraysListsAndCompoundsFromBytes()
        {
            // Array payloads are a 4-byte count followed by elements. A list payload is an element
            // type byte, a count, and unnamed payloads, where each compound element ends with its
            // own 0 byte. The empty list uses element type 0 and count 0.
            var oData = new NBTFile(Root(
                Tag(NBTTag.TagType.TAG_Byte_Array, "ba", Be(3, 4), new byte[] { 1, 2, 3 }),
                Tag(NBTTag.TagType.TAG_Int_Array, "ia", Be(2, 4), Be(7, 4), Be(-1, 4)),
                Tag(NBTTag.TagType.TAG_List, "ls", new[] { (byte)NBTTag.TagType.TAG_Short }, Be(2, 4), Be(5, 2), Be(6, 2)),
                Tag(NBTTag.TagType.TAG_List, "lc", new[] { (byte)NBTTag.TagType.TAG_Compound }, Be(2, 4),
                    Compound(Tag(NBTTag.TagType.TAG_Int, "a", Be(1, 4))), Compound()),
                Tag(NBTTag.TagType.TAG_List, "empty", new byte[] { 0 }, Be(0, 4)),
                Tag(NBTTag.TagType.TAG_Compound, "nest", Compound(Tag(NBTTag.TagType.TAG_Byte, "z", new byte[] { 9 }))))).getData();

            Assert.Equal(NBTTag.TagType.TAG_Compound, oData.getTagType());
            Assert.Equal(new[] { "ba", "ia", "ls", "lc", "empty", "nest" }, oData.getChildren().Select(t => t.getName()));
            Assert.Equal(new[] { NBTTag.TagType.TAG_Byte_Array, NBTTag.TagType.TAG_Int_Array, NBTTag.TagType.TAG_List,
                NBTTag.TagType.TAG_List, NBTTag.TagType.TAG_List, NBTTag.TagType.TAG_Compound }, oData.getChildren().Select(t => t.getTagType()));
            var aChildren = oData.getChildren();
            // Array elements are exposed as child tags, each holding one typed value.
            Assert.Equal(new object[] { (byte)1, (byte)2, (byte)3 }, aChildren[0].getChildren().Select(t => t.getValue()));
            Assert.Equal(new object[] { 7, -1 }, aChildren[1].getChildren().Select(t => t.getValue()));
            Assert.Equal(new object[] { (short)5, (short)6 }, aChildren[2].getChildren().Select(t => t.getValue()));
            var aCompounds = aChildren[3].getChildren();
            Assert.Equal(2, aCompounds.Count);
            Assert.Equal(1, aCompounds[0].getChildren().Single(t => t.getName() == "a").getValue());
            Assert.Empty(aCompounds[1].getChildren());
            Assert.Empty(aChildren[4].getChildren());
            Assert.Equal((byte)9, aChildren[5].getChildren().Single().getValue());
        }

        [Fact]
        public void ReadsByPath()
        {
            var oFile = new NBTFile(Level);
            Assert.Equal("SpawnX", oFile.readTag("Data/SpawnX").getName());
            // A trailing slash still resolves to the same tag.
            Assert.Equal(12, oFile.read("Data/SpawnX/"));
            Assert.Equal("World", oFile.read("Data/LevelName"));
            Assert.Null(oFile.readTag("Data/Missing"));
            Assert.Null(oFile.read("Data/Missing"));
        }

        [Theory]
        [InlineData(NBTTag.TagType.TAG_Byte_Array)]
        [InlineData(NBTTag.TagType.TAG_Int_Array)]
        [InlineData(NBTTag.TagType.TAG_List)]
        public void CountPastEndThrows(NBTTag.TagType iType)
        {
            //3 bytes would fit in the 5 left for the int array, 3 ints do not
            byte[] aHead = iType == NBTTag.TagType.TAG_List ? new[] { (byte)NBTTag.TagType.TAG_Byte } : new byte[0];
            byte[] aTail = iType == NBTTag.TagType.TAG_Int_Array ? Be(1, 4) : new byte[0];
            // For the byte array and the list, only the root's end byte is left after the count of
            // 3, so each read must fail with InvalidDataException instead of returning a short
            // result.
            Assert.Throws<InvalidDataException>(() => new NBTFile(Root(Tag(iType, "x", aHead, Be(3, 4), aTail))));
        }

        [Fact]
        public void GetValueConvertsToTagType()
        {
            // A tag created without a value reports the default of its type, already typed as byte
            // or double.
            Assert.Equal((byte)0, new NBTTag(NBTTag.TagType.TAG_Byte).getValue());
            Assert.Equal(0.0, new NBTTag(NBTTag.TagType.TAG_Double).getValue());
            var oLong = new NBTTag(NBTTag.TagType.TAG_Long);
            // The int 5 must come back as the long 5L, because getValue converts to the tag's
            // type.
            oLong.setValue(5);
            Assert.Equal(5L, oLong.getValue());
        }

        [Fact]
        public void InitReadsNewBytesFromTheStart()
        {
            // Calling init on the same instance must replace the earlier tree: "first" disappears
            // and Data becomes the only child.
            var oFile = new NBTFile(Root(Tag(NBTTag.TagType.TAG_Int, "first", Be(1, 4))));
            oFile.init(Level);
            Assert.Equal("Data", oFile.getData().getChildren().Single().getName());
            Assert.Equal(12, oFile.read("Data/SpawnX"));
        }
    }
}
