using System;
using System.Collections;

public partial class MessageListReader
{
	public partial struct MessageComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			// Orders by date first, then by the hj text, ignoring case.
			int compare = DateTime.Compare(((MessageComparer)x).hl, ((MessageComparer)y).hl);
			if (compare == 0)
			{
				compare = string.Compare(((MessageComparer)x).hj, ((MessageComparer)y).hj, true);
			}
			return compare;
		}
	}
}
