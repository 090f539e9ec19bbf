/*
 * Builds fresh name/value lists for combo boxes on every call: system numbers, two-digit addresses
 * and two tables of intervals. The interval labels join a number with unit text read from
 * Resource. MakeIntervals stores each value in milliseconds and MakeFastIntervals stores it in
 * microseconds, so the same label maps to different numbers in the two lists.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;


namespace MelviRix.Test.Panel {
	public class ComboBoxDataItem {
		/// <summary>
		/// Yields 62 entries: a "None" entry with value -1 first, then 0 through 60, each labelled
		/// with its own number.
		/// </summary>
		public static List<NameValueItem> MakeSystemNos() {
			List<NameValueItem> items = new List<NameValueItem>();
			items.Add(new NameValueItem("None", -1));
			// The bound is inclusive, so 60 itself is selectable.
			for (int i = 0; i <= 60; i++) {
				items.Add(new NameValueItem(i.ToString(), i));
			}
			return items;
		}

		public static List<NameValueItem> MakeGPIBAddress() {
			List<NameValueItem> items = new List<NameValueItem>();
			for (int i = 1; i <= 30; i++) {
				// "D02" zero-pads to two digits, so 7 shows as "07" while 30 stays "30"; the value
				// is the plain integer 1–30.
				items.Add(new NameValueItem(string.Format("{0:D02}", i), i));
			}
			return items;
		}
		
		/// <summary>
		/// Values are milliseconds: "1" plus the second unit maps to 1000, and "10" plus the minute
		/// unit maps to 1000 * 60 * 10 = 600000.
		/// </summary>
		public static List<NameValueItem> MakeIntervals()
		{
            // Only the unit text comes from resources; the numeric part of each label is fixed.
            string msec = Resource.IDS_MSecond;
			string sec = Resource.IDS_Second;
			string minute = Resource.IDS_Minute;

			return new List<NameValueItem>() {
                new NameValueItem( "1 " + msec, 1 ),
                new NameValueItem( "5 " + msec, 5 ),
                new NameValueItem( "10 " + msec, 10 ),
                new NameValueItem( "50 " + msec, 50 ),
                new NameValueItem( "100 " + msec, 100 ),
                new NameValueItem( "200 " + msec, 200 ),
                new NameValueItem( "500 " + msec, 500 ),
                new NameValueItem( "1 " + sec, 1000 ),
                new NameValueItem( "2 " + sec, 2000 ),
                new NameValueItem( "5 " + sec, 5000 ),
                new NameValueItem( "10 " + sec, 10000 ),
                new NameValueItem( "20 " + sec, 20000 ),
                new NameValueItem( "30 " + sec, 30000 ),
                new NameValueItem( "1 " + minute, 1000 * 60 ),
                new NameValueItem( "2 " + minute, 1000 * 60 * 2 ),
                new NameValueItem( "5 " + minute, 1000 * 60 * 5 ),
                new NameValueItem( "10 " + minute, 1000 * 60 * 10 ),
            };
        }

		/// <summary>
		/// Values are microseconds: "1" plus the millisecond unit is 1000, and "1" plus the second
		/// unit is 1000 * 1000. The largest entry, 1000 * 1000 * 60 * 10 = 600000000, still fits in
		/// an int.
		/// </summary>
		public static List<NameValueItem> MakeFastIntervals()
		{
            string usec = Resource.IDS_USecond;
			string msec = Resource.IDS_MSecond;
			string sec = Resource.IDS_Second;
			string minute = Resource.IDS_Minute;

			return new List<NameValueItem>() {
                new NameValueItem( "100 " + usec, 100 ),
                new NameValueItem( "500 " + usec, 500 ),
                new NameValueItem( "1 " + msec, 1000 ),
                new NameValueItem( "5 " + msec, 5000 ),
                new NameValueItem( "10 " + msec, 10000 ),
                new NameValueItem( "50 " + msec, 50000 ),
                new NameValueItem( "100 " + msec, 100000 ),
                new NameValueItem( "200 " + msec, 200000 ),
                new NameValueItem( "500 " + msec, 500000 ),
                new NameValueItem( "1 " + sec, 1000 * 1000 ),
                new NameValueItem( "2 " + sec, 1000 * 1000 * 2 ),
                new NameValueItem( "5 " + sec, 1000 * 1000 * 5 ),
                new NameValueItem( "10 " + sec, 1000 * 1000 * 10 ),
                new NameValueItem( "20 " + sec, 1000 * 1000 * 20 ),
                new NameValueItem( "30 " + sec, 1000 * 1000 * 30 ),
                new NameValueItem( "1 " + minute, 1000 * 1000 * 60 ),
                new NameValueItem( "2 " + minute, 1000 * 1000 * 60 * 2 ),
                new NameValueItem( "5 " + minute, 1000 * 1000 * 60 * 5 ),
                new NameValueItem( "10 " + minute, 1000 * 1000 * 60 * 10 ),
            };
        }
	}
}
