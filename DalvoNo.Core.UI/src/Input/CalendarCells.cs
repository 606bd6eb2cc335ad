using System;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>A day cell in the calendar grid.</summary>
    public sealed class CalendarDayCell
    {
        /// <summary>
        /// Date drives selection and today checks; Label is only the text shown in the cell.
        /// </summary>
        public DateTime Date { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// False for leading and trailing days from the neighbouring months that fill out the grid.
        /// </summary>
        public bool IsCurrentMonth { get; set; }
        public bool IsToday { get; set; }
        public bool IsSelected { get; set; }
        public bool IsFocused { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsWeekend { get; set; }
    }

    /// <summary>A month/year cell in the calendar's drill-down grids.</summary>
    public sealed class CalendarUnitCell
    {
        /// <summary>
        /// Value is the month number or the year, depending on which drill-down grid holds the
        /// cell.
        /// </summary>
        public int    Value     { get; set; }
        public string Label     { get; set; }
        public bool   IsSelected { get; set; }
        public bool   IsCurrent  { get; set; }
        public bool   IsEnabled  { get; set; }
    }
}
