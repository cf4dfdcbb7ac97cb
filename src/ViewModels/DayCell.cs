namespace WindowsNotch.ViewModels;
/// <summary>
/// One cell in the day strip. <see cref="Letter"/> is the weekday label;
/// <see cref="Number"/> is the day-of-month;
/// <see cref="IsToday"/> marks the current date.
/// </summary>
public sealed record DayCell(string Letter, int Number, bool IsToday);
