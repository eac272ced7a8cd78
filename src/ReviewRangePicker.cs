/*
 * The custom range inputs of the incident page: a local start and end date and time. Every edit
 * raises RangeChanged. Resolve turns the two wall-clock times into instants, refusing a start that
 * is not before the end, a time in the future, and a local time that the clock skipped or showed
 * twice. The incident page hides and disables it itself.
 */
using System;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class ReviewRangePicker : UserControl
    {
        private readonly DateTimePicker from = new DateTimePicker(), to = new DateTimePicker();
        internal event EventHandler RangeChanged;

        internal ReviewRangePicker(string name)
        {
            Name = name; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            DateTime now = DateTime.Now;
            Add(row, from, name + "Start", "From", "Start of the range, local date and time", now.AddHours(-24));
            Add(row, to, name + "End", "to", "End of the range, local date and time", now);
            Controls.Add(row);
        }

        private void Add(FlowLayoutPanel row, DateTimePicker picker, string name, string label, string description, DateTime value)
        {
            row.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) });
            picker.Name = name; picker.AccessibleName = description; picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "MMM d, yyyy   h:mm tt"; picker.Width = 216; picker.Value = value;
            picker.ValueChanged += (s, e) => { if (RangeChanged != null) RangeChanged(this, EventArgs.Empty); };
            row.Controls.Add(picker);
        }

        /// <summary>Null and the two instants, or the message to show; seconds are dropped.</summary>
        internal string Resolve(DateTimeOffset now, out DateTimeOffset start, out DateTimeOffset end)
        {
            start = end = default(DateTimeOffset);
            string problem = Instant(from.Value, "start", out start) ?? Instant(to.Value, "end", out end);
            if (problem != null) { start = end = default(DateTimeOffset); return problem; }
            if (start >= end) problem = "Choose a start that comes before the end.";
            else if (end > now) problem = "Choose a range that ends at or before the current time.";
            if (problem != null) start = end = default(DateTimeOffset);
            return problem;
        }

        private static string Instant(DateTime value, string which, out DateTimeOffset instant)
        {
            instant = default(DateTimeOffset);
            var local = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, DateTimeKind.Unspecified);
            if (TimeZoneInfo.Local.IsInvalidTime(local)) return "The clock skipped the " + which + " time. Choose a valid local time.";
            if (TimeZoneInfo.Local.IsAmbiguousTime(local)) return "The clock showed the " + which + " time twice. Choose a time outside the repeated hour.";
            instant = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
            return null;
        }
    }
}
