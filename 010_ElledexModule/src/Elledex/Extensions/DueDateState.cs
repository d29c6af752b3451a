/*
 * Due-date categories for a day; Past is zero and so is the default.
 */
namespace Elledex.Extensions;

public enum DueDateState
{
	Past = 0,
	DisabledOrHoliday,
	Blocked,
	Orange,
	Red,
	Free
}
