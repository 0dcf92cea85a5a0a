/*
 * Parses a binary NBT tag tree from a byte array or a file into an NBTTag hierarchy, and lets
 * callers look tags up by slash-separated name paths. A file is read whole and gunzipped first
 * when its first three bytes match the GZIP magic numbers. init then resets the cursor and reads
 * the root as a named compound. _readTag is the recursive reader: it reads a type byte when none
 * is given, a name when asked, then the payload, and hands compounds, lists and arrays to helpers
 * that call back into it. Every read moves the shared cursor _iByteIndex through _getBytes, so the
 * order of calls must match the order of bytes in the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace NBTLib
{
    public class NBTFile
    {
        protected NBTTag _Tags;           //Tag heirarchy
        protected byte[] _aBytes;         //File bytes
        /// <summary>
        /// Holds the index of the last byte already consumed, not the next one. _getBytes advances
        /// before reading, so starting at 0 treats byte 0 as already read.
        /// </summary>
        protected int _iByteIndex;        //Current position in _aBytes
        protected string _sFileName;      //Filename (if passed)
        /// <summary>
        /// Compared against BitConverter.ToString output, which writes bytes as upper-case hex
        /// pairs joined by hyphens.
        /// </summary>
        protected const string GZIP_MAGIC_NUMBERS = "1F-8B-08";
        /// <summary>
        /// Selects which BitConverter conversion _byteToNum applies to a reversed byte run.
        /// </summary>
        public enum NumTypes
        {
            NUM_Short = 0,
            NUM_Integer = 1,
            NUM_Long = 2,
            NUM_Single = 3,
            NUM_Double = 4
        }

        /// <summary>
        /// Payload widths in bytes of the fixed-size tag types. Int and Single share 4, and Long
        /// and Double share 8.
        /// </summary>
        public enum ByteCount
        {
            Count_Byte = 1,
            Count_Short = 2,
            Count_Int = 4,
            Count_Long = 8,
            Count_Single = 4,
            Count_Double = 8
        }

        /// <summary>
        /// Bytes passed here are parsed as they are, without the GZIP check, so they must already
        /// be uncompressed.
        /// </summary>
        public NBTFile(byte[] aFileBytes)
        {
            _sFileName = "";
            init(aFileBytes);
        }

        public NBTFile(string sFileName)
        {
            _sFileName = sFileName;
            init(_readFile());      //Read bytes from file
        }

        //Read bytes from file, decompress if necessary
        protected byte[] _readFile()
        {
            byte[] aFileBytes = File.ReadAllBytes(_sFileName);
            // A file shorter than three bytes makes BitConverter.ToString throw inside this check.
            if (_checkFileCompression(aFileBytes) == true)
            {
                aFileBytes = _decompressBytes(aFileBytes);
            }
            return aFileBytes;
        }

        //Decompress file
        protected byte[] _decompressBytes(byte[] aBytes)
        {
            MemoryStream input = new MemoryStream();
            input.Write(aBytes, 0, aBytes.Length);
            input.Position = 0;
            GZipStream decompressionStream = new GZipStream(input, CompressionMode.Decompress);
            List<byte> aReturnBytes = new List<byte>();
            byte[] aBuffer;
            int size = 0;

            // Reads up to 1024 decompressed bytes per pass and copies only the count returned. The
            // first Read that returns 0 marks the end of the stream.
            while (true)
            {
                aBuffer = new byte[1025];
                size = decompressionStream.Read(aBuffer, 0, 1024);
                if (size > 0)
                {
                    for (int i = 0; i <= size - 1; i++)
                    {
                        aReturnBytes.Add(aBuffer[i]);
                    }
                }
                else
                {
                    break;
                }
            }
            input.Close();
            decompressionStream.Close();
            return aReturnBytes.ToArray();
        }

        //Check for GZIP magic numbers
        protected bool _checkFileCompression(byte[] aFileBytes)
        {
            string sBytes = BitConverter.ToString(aFileBytes, 0, 3);
            if (sBytes == GZIP_MAGIC_NUMBERS)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        //Init, read tag into memory
        public void init(byte[] aBytes)
        {
            // init can be called again to parse new bytes. It replaces the data and rewinds the
            // cursor before reading.
            _aBytes = aBytes;
            _iByteIndex = 0;
            // The root's type byte is not read here. Byte 0 counts as consumed under the cursor
            // rule, so the root's name length starts at byte 1.
            _Tags = _readTag(NBTTag.TagType.TAG_Compound, true, false);
        }

        //Read tags recursively
        protected NBTTag _readTag(NBTTag.TagType iTagType = NBTTag.TagType.Empty, bool blNamed = true, bool blSkipIfForced = true)
        {
            NBTTag oTagReturn;
            string sTagName = "";

            //Get TagType, Increment Index
            if (iTagType == NBTTag.TagType.Empty)
            {
                // With no type given, the type byte is read here. Because it is now consumed,
                // there is nothing left to skip.
                iTagType = (NBTTag.TagType)Convert.ToByte(_getBytes((int)ByteCount.Count_Byte));
                blSkipIfForced = false;
            }
            else
            {
                // A caller that knows the type but has not consumed its byte asks for it to be
                // skipped. Length fields and list and array elements carry no type byte, so they
                // pass false.
                if (blSkipIfForced == true) _incrementIndex((int)ByteCount.Count_Byte);
            }
            // TAG_End carries no name and no payload, so it comes back as an empty tag after only
            // its type byte.
            if (iTagType == NBTTag.TagType.TAG_End) blNamed = false;
            oTagReturn = new NBTTag(iTagType);

            //Get TagName
            if (blNamed == true)
            {
                sTagName = _getCurrentTagName();
                oTagReturn.setName(sTagName);
            }

            //Depending on the tag type, read from file
            switch (iTagType)
            {
                case NBTTag.TagType.TAG_String:
                    {
                        // The string length is a big-endian signed 16-bit prefix. Zero or a
                        // negative value gives an empty string and consumes no more bytes.
                        NBTTag oLength = _readTag(NBTTag.TagType.TAG_Short, false, false);
                        short s = Convert.ToInt16(oLength.getValue());
                        if (s > 0)
                        {
                            byte[] aBytes;
                            // _getBytes returns a lone byte instead of an array when asked for one
                            // byte, so that case is wrapped back into an array.
                            if (s == 1)
                            {
                                aBytes = new byte[] { Convert.ToByte(_getBytes(s)) };
                            }
                            else
                            {
                                aBytes = (byte[])_getBytes(s);
                            }

                            oTagReturn.setValue(System.Text.Encoding.UTF8.GetString(aBytes));
                        }
                        else
                        {
                            oTagReturn.setValue("");
                        }
                        break;
                    }

                case NBTTag.TagType.TAG_Byte:
                    {
                        // Stored as the boxed byte that _getBytes returns for a count of one.
                        oTagReturn.setValue(_getBytes((int)ByteCount.Count_Byte));
                        break;
                    }

                case NBTTag.TagType.TAG_Short:
                    {
                        object oBytes = _getBytes((int)ByteCount.Count_Short);
                        // The bytes 01 00 become 256 on any host, because _byteToNum reverses
                        // big-endian input on little-endian machines.
                        short s = Convert.ToInt16(_byteToNum((byte[])oBytes, NumTypes.NUM_Short));
                        oTagReturn.setValue(s);
                        break;
                    }

                case NBTTag.TagType.TAG_Int:
                    {
                        object oBytes = _getBytes((int)ByteCount.Count_Int);
                        int i = Convert.ToInt32(_byteToNum((byte[])oBytes, NumTypes.NUM_Integer));
                        oTagReturn.setValue(i);
                        break;
                    }

                case NBTTag.TagType.TAG_Long:
                    {
                        object oBytes = _getBytes((int)ByteCount.Count_Long);
                        long l = Convert.ToInt64(_byteToNum((byte[])oBytes, NumTypes.NUM_Long));
                        oTagReturn.setValue(l);
                        break;
                    }

                case NBTTag.TagType.TAG_Float:
                    {
                        object oBytes = _getBytes((int)ByteCount.Count_Single);
                        float s = Convert.ToSingle(_byteToNum((byte[])oBytes, NumTypes.NUM_Single));
                        oTagReturn.setValue(s);
                        break;
                    }

                case NBTTag.TagType.TAG_Double:
                    {
                        object oBytes = _getBytes((int)ByteCount.Count_Double);
                        double d = Convert.ToDouble(_byteToNum((byte[])oBytes, NumTypes.NUM_Double));
                        oTagReturn.setValue(d);
                        break;
                    }

                // Each helper builds a new tag, so the name read above is passed in and set again
                // on it.
                case NBTTag.TagType.TAG_Compound:
                    oTagReturn = _readCompound(sTagName);
                    break;

                case NBTTag.TagType.TAG_Int_Array:
                    oTagReturn = _readIntArray(sTagName);
                    break;

                case NBTTag.TagType.TAG_Byte_Array:
                    oTagReturn = _readByteArray(sTagName);
                    break;

                case NBTTag.TagType.TAG_List:
                    oTagReturn = _readList(sTagName);
                    break;
            }
            return oTagReturn;
        }

        //Read list tag
        protected NBTTag _readList(string sTagName)
        {
            int iCount;
            NBTTag.TagType iContentType;
            NBTTag oTagReturn = new NBTTag(NBTTag.TagType.TAG_List);
            oTagReturn.setName(sTagName);

            // A list header is a one-byte element type followed by a four-byte count. The elements
            // then follow with no type byte and no name each.
            iContentType = (NBTTag.TagType)Convert.ToInt32(_readTag(NBTTag.TagType.TAG_Byte, false, false).getValue());

            iCount = Convert.ToInt32(_readTag(NBTTag.TagType.TAG_Int, false, false).getValue());
            // The check counts one byte per element whatever the content type, so a count of 5
            // passes while at least 5 bytes remain after the count.
            _checkCount(iCount, (int)ByteCount.Count_Byte);
            for (int i = 0; i <= iCount - 1; i++)
            {
                oTagReturn.addChild(_readTag(iContentType, false, false));
            }

            return oTagReturn;
        }


        //Read byte array
        protected NBTTag _readByteArray(string sTagName)
        {
            int iCount;
            NBTTag oTagReturn = new NBTTag(NBTTag.TagType.TAG_Byte_Array);
            oTagReturn.setName(sTagName);

            iCount = Convert.ToInt32(_readTag(NBTTag.TagType.TAG_Int, false, false).getValue());
            // Each byte becomes its own unnamed TAG_Byte child, not one array value.
            _checkCount(iCount, (int)ByteCount.Count_Byte);
            for (int i = 0; i <= iCount - 1; i++)
            {
                oTagReturn.addChild(_readTag(NBTTag.TagType.TAG_Byte, false, false));
            }

            return oTagReturn;
        }
        //Read int array
        protected NBTTag _readIntArray(string sTagName)
        {
            int iCount;
            NBTTag oTagReturn = new NBTTag(NBTTag.TagType.TAG_Int_Array);
            oTagReturn.setName(sTagName);

            iCount = Convert.ToInt32(_readTag(NBTTag.TagType.TAG_Int, false, false).getValue());
            // Four bytes per element. With 10 bytes left after the count, a count of 2 needs 8 and
            // passes, while a count of 3 needs 12 and throws.
            _checkCount(iCount, (int)ByteCount.Count_Int);
            for (int i = 0; i <= iCount - 1; i++)
            {
                oTagReturn.addChild(_readTag(NBTTag.TagType.TAG_Int, false, false));
            }

            return oTagReturn;
        }

        //Read compound tag - loops and add tags until TAG_End
        protected NBTTag _readCompound(string sTagName)
        {
            NBTTag oTagReturn = new NBTTag(NBTTag.TagType.TAG_Compound);
            oTagReturn.setName(sTagName);

            // Children are read with the default arguments, so each one reads its own type byte
            // and name. The closing TAG_End is consumed but not added.
            NBTTag oNewTag = _readTag();
            while (oNewTag.getTagType() != NBTTag.TagType.TAG_End)
            {
                oTagReturn.addChild(oNewTag);
                oNewTag = _readTag();
            }
            return oTagReturn;
        }

        //Next token is tag name
        protected string _getCurrentTagName()
        {
            // A name is encoded exactly like a string payload: a two-byte length followed by UTF-8
            // bytes.
            NBTTag oNameTag = _readTag(NBTTag.TagType.TAG_String, false, false);
            return oNameTag.getValue().ToString();
        }



        //Ensure the element count fits in the bytes that remain
        private void _checkCount(int iCount, int iElementSize)
        {
            // Counts the bytes after the cursor: with 10 bytes and the cursor at 3, indices 4 to 9
            // remain, giving 6. The product is widened to long so a large count cannot overflow
            // int.
            long lRemaining = _aBytes.Length - 1 - _iByteIndex;
            if ((long)iCount * iElementSize > lRemaining)
            {
                throw new InvalidDataException("Element count exceeds remaining data.");
            }
        }

        //Increment current position in file bytes
        protected void _incrementIndex(int iCount = 1)
        {
            _iByteIndex += iCount;
        }

        //Convert bytes to datatype
        protected object _byteToNum(byte[] bBytes, NumTypes iType)
        {
            // NBT numbers are big-endian, so the bytes are reversed only on a little-endian host
            // before BitConverter reads them.
            if (BitConverter.IsLittleEndian)
            {
                bBytes = bBytes.Reverse().ToArray();
            }

            switch (iType)
            {
                case NumTypes.NUM_Short:
                    return BitConverter.ToInt16(bBytes, 0);

                case NumTypes.NUM_Integer:
                    return BitConverter.ToInt32(bBytes, 0);

                case NumTypes.NUM_Long:
                    return BitConverter.ToInt64(bBytes, 0);

                case NumTypes.NUM_Single:
                    return BitConverter.ToSingle(bBytes, 0);

                case NumTypes.NUM_Double:
                    return BitConverter.ToDouble(bBytes, 0);

                default:
                    return BitConverter.ToInt32(bBytes, 0);
            }
        }

        //Return current byte at position
        protected object _getBytes(int iCount)
        {
            byte[] aBytes = new byte[iCount];
            for (int i = 0; i <= iCount - 1; i++)
            {
                // Advancing before reading keeps _iByteIndex on the last consumed byte. Reading
                // past the end of _aBytes throws IndexOutOfRangeException.
                _incrementIndex(1);
                aBytes[i] = _aBytes[_iByteIndex];
            }
            // Callers get a byte for a count of one and a byte[] otherwise, and must cast to
            // match.
            if (aBytes.Count() == 1) return aBytes[0];
            return aBytes;
        }

        //Return tags
        public NBTTag getData()
        {
            return _Tags;
        }

        //Pass in a string to retrieve tag (ex. Data/SPGoldPos/), null if a segment is missing
        public NBTTag readTag(string sReadString)
        {
            string[] aPath = { "" };

            bool blMatched = false;
            NBTTag oReturn;

            //Split string, if path
            if (sReadString.Contains("/"))
            {
                // Splitting leaves empty segments for leading, trailing or doubled slashes, and
                // the loop below skips them. For example, "Data/SPGoldPos/" gives "Data",
                // "SPGoldPos" and "".
                aPath = sReadString.Split('/');
            }
            else
            {
                aPath[0] = sReadString;
            }
            // The search starts at the root's children, so the root's own name is not part of the
            // path. An empty path returns the root itself.
            oReturn = getData();
            foreach (string s in aPath)
            {
                blMatched = false;
                if (s != "")
                {
                    // The loop does not stop at the first match, so when siblings share a name the
                    // last one wins. The next segment then searches that tag's children.
                    foreach (NBTTag m in oReturn.getChildren())
                    {
                        if (m.getName() == s)
                        {
                            blMatched = true;
                            oReturn = m;
                        }
                    }
                    if (!blMatched) return null;
                }
            }
            return oReturn;
        }

        public object read(string sPath)
        {
            // Returns null when any segment of the path is missing.
            return readTag(sPath)?.getValue();
        }
    }
}
