/*
 * Holds one node of a tag tree: a type fixed at construction, a name, a loosely typed value and an
 * ordered list of child tags. Callers build trees with setName, setValue and addChild, then read
 * them back through the getters, with getValue converting the stored value to the type the tag
 * declares.
 */
using System;
using System.Collections.Generic;

namespace NBTLib
{
	public class NBTTag
	{
		protected string _sName;
		protected object _oValue;
		protected TagType _iTagType;
		protected List<NBTTag> _aChildTags;

		public enum TagType
		{
			Empty = -1,
			TAG_End = 0,
			TAG_Byte,
			TAG_Short,
			TAG_Int,
			TAG_Long,
			TAG_Float,
			TAG_Double,
			TAG_Byte_Array,
			TAG_String,
			TAG_List,
			TAG_Compound,
			TAG_Int_Array
		}

		public NBTTag(TagType iTagType)
		{
			_sName = "";
			// Starts as a boxed int 0, so numeric tags read as zero before setValue is called.
			_oValue = 0;
			_aChildTags = new List<NBTTag>();
			_iTagType = iTagType;
		}

		public void setName(string sName)
		{
			_sName = sName;
		}

		public void setValue(object oValue)
		{
			_oValue = oValue;
		}

		public object getValue()
		{
			// The Convert calls check ranges, so a stored int 300 on a TAG_Byte throws
			// OverflowException; array, list and compound tags return the stored object unchanged.
			switch(_iTagType){
				case TagType.TAG_Byte:
					return Convert.ToByte(_oValue);
				case TagType.TAG_Double:
					return Convert.ToDouble(_oValue);
				case TagType.TAG_Float:
					return Convert.ToSingle(_oValue);
				case TagType.TAG_Int:
					return Convert.ToInt32(_oValue);
				case TagType.TAG_Long:
					return Convert.ToInt64(_oValue);
				case TagType.TAG_Short:
					return Convert.ToInt16(_oValue);
				case TagType.TAG_String:
					return (string)_oValue;
				default:
					return _oValue;
			} //end switch
		}

		public void addChild(NBTTag oChild)
		{
			_aChildTags.Add(oChild);
		}

		public TagType getTagType()
		{
			return _iTagType;
		}

		public List<NBTTag> getChildren()
		{
			return _aChildTags;
		}

		public string getName()
		{
			return _sName;
		}
	}
}
