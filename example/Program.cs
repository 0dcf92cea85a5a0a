using System;
using NBTLib;

namespace NBTLib.Example
{
    //Usage: FILE [PATH] - prints the tag tree of FILE, or the value at PATH (ex. Data/SpawnX)
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            if (aArgs.Length == 0)
            {
                Console.Error.WriteLine("usage: FILE [PATH]");
                return 1;
            }
            NBTFile oFile = new NBTFile(aArgs[0]);
            if (aArgs.Length > 1)
            {
                Console.WriteLine(oFile.read(aArgs[1]));
            }
            else
            {
                _printTag(oFile.getData(), 0);
            }
            return 0;
        }

        //Print one tag a line, indented by depth; containers show their children instead of a value
        private static void _printTag(NBTTag oTag, int iDepth)
        {
            NBTTag.TagType iType = oTag.getTagType();
            bool blContainer = iType == NBTTag.TagType.TAG_Byte_Array || iType == NBTTag.TagType.TAG_List
                || iType == NBTTag.TagType.TAG_Compound || iType == NBTTag.TagType.TAG_Int_Array;
            Console.WriteLine(new string(' ', iDepth * 2) + iType + " \"" + oTag.getName() + "\"" + (blContainer ? "" : ": " + oTag.getValue()));
            foreach (NBTTag oChild in oTag.getChildren())
            {
                _printTag(oChild, iDepth + 1);
            }
        }
    }
}
