/*
 * A folder-listing entry that also serves as its own IComparer, so an array of entries can be
 * sorted directly. Ties on modification time fall back to the name.
 */
using System;
using System.Collections;

public partial class MessageListReader
{
	public partial struct MessageComparer : IComparer
	{
		public int Kind;
		public string Name;
		public int Size;
		public DateTime CreationTime;
		public DateTime ModificationTime;
		public DateTime AccessTime;
		public AccessRights UserRights;
		public AccessRights GroupRights;
		public AccessRights OtherRights;
		public string Value;
		public string Label;

		/// <summary>
		/// Both arguments are unboxed to MessageComparer, so passing any other type throws
		/// InvalidCastException.
		/// </summary>
		public int Compare(object x, object y)
		{
			// Orders by date first, then by the name, ignoring case.
			int compare = DateTime.Compare(((MessageComparer)x).ModificationTime, ((MessageComparer)y).ModificationTime);
			if (compare == 0)
			{
				compare = string.Compare(((MessageComparer)x).Name, ((MessageComparer)y).Name, true);
			}
			return compare;
		}
	}
}
