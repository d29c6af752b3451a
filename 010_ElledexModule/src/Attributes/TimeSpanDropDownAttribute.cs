/*
 * Configures a time-of-day dropdown for a property, either from an explicit semicolon list or from
 * a start, end and step range. DropDownEntries parses these strings on every read and formats each
 * value with DisplayFormat, while EditMask supplies the matching input pattern. ShowSeconds
 * switches both between hours-minutes and hours-minutes-seconds.
 */
namespace Elledex.Module.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class TimeSpanDropDownAttribute : System.Attribute
{
	public string Start { get; private set; }

	public string End { get; private set; }

	public string Interval { get; private set; }

	public string Entries { get; private set; }

	public bool AllowFreeInput { get; private set; }

	public bool DisplayZeroEmpty { get; private set; }

	public bool ShowSeconds { get; private set; }

	public List<string> DropDownEntries
	{
		get
		{
			List<TimeSpan> list = [];
			// Entries takes priority; the range strings are only parsed when it is null or empty.
			if (!string.IsNullOrEmpty(Entries))
			{
				string[] array = Entries.Split(';');
				foreach (string s in array)
				{
					list.Add(TimeSpan.Parse(s));
				}
			}
			else
			{
				TimeSpan start = TimeSpan.Parse(Start);
				TimeSpan end = TimeSpan.Parse(End);
				TimeSpan interval = TimeSpan.Parse(Interval);
				TimeSpan current = start;
				// End is inclusive: 08:00 to 09:00 in 00:30 steps yields 08:00, 08:30 and 09:00.
				while (current <= end)
				{
					list.Add(current);
					current += interval;
				}
			}
			var result = new List<string>();
			foreach (TimeSpan entry in list)
			{
				// With DisplayZeroEmpty set, a zero span shows as an empty entry instead of 00:00.
				if (entry == TimeSpan.Zero && DisplayZeroEmpty)
				{
					result.Add(string.Empty);
				}
				else
				{
					result.Add(entry.ToString(DisplayFormat));
				}
			}
			return result;
		}
	}

	public string EditMask
	{
		get
		{
			if (ShowSeconds)
			{
				return "(0?\\d|1\\d|2[0-3])\\:[0-5]\\d\\:[0-5]\\d";
			}
			return "(0?\\d|1\\d|2[0-3])\\:[0-5]\\d";
		}
	}

	public string DisplayFormat
	{
		get
		{
			if (ShowSeconds)
			{
				return "hh\\:mm\\:ss";
			}
			return "hh\\:mm";
		}
	}

	public TimeSpanDropDownAttribute(string start, string end, string interval, bool allowFreeInput, bool displayZeroEmpty, bool showSeconds)
	{
		Start = start;
		End = end;
		Interval = interval;
		AllowFreeInput = allowFreeInput;
		DisplayZeroEmpty = displayZeroEmpty;
		ShowSeconds = showSeconds;
	}

	public TimeSpanDropDownAttribute(string entries, bool allowFreeInput, bool displayZeroEmpty, bool showSeconds)
	{
		Entries = entries;
		AllowFreeInput = allowFreeInput;
		DisplayZeroEmpty = displayZeroEmpty;
		ShowSeconds = showSeconds;
	}
}
