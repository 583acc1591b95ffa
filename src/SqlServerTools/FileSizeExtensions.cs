using System;

namespace SqlServerTools.Data
{
	public static class FileSizeExtensions
	{
		private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

		public static string ToFileSize(this int size)
		{
			return ((long)size).ToFileSize();
		}

		/// <summary>
		/// A byte count in the largest unit that keeps it at 1 or more, such as "1.5 MB".
		/// </summary>
		public static string ToFileSize(this long size)
		{
			double value = size;
			int unit = 0;
			while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return value.ToString("0.#") + " " + Units[unit];
		}
	}
}
