/*
 * Parses a typed clock time and moves a Meeting to a new local date and time. TryParseTime turns
 * text into a nullable TimeOnly, where null means an all-day meeting. Move writes StartsAt and
 * IsAllDay from a date plus that time. Postpone picks a base date, keeps the meeting's current
 * time of day and hands both to Move.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SalesAssistant.Core;

/// <summary>
/// Small, framework-free helpers for moving a pending meeting.
/// </summary>
public static class MeetingSchedule
{
    /// <summary>Accepts 09:00, 9:00 and 9:15 pm. An empty value means all day.</summary>
    public static bool TryParseTime(string text, out TimeOnly? time)
    {
        time = null;
        string value = text.Trim();
        // Empty or whitespace-only input succeeds with time left null, the all-day case.
        if (value.Length == 0)
        {
            return true;
        }

        // Hours take one or two digits and minutes exactly two, so 9:5 fails; the optional suffix
        // may follow spaces, as in 9:15 pm.
        Match match = Regex.Match(value, @"^(\d{1,2}):(\d{2})\s*(am|pm)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        int hour = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        int minute = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (minute > 59)
        {
            return false;
        }
        if (match.Groups[3].Success)
        {
            if (hour is < 1 or > 12)
            {
                return false;
            }
            // % 12 maps 12 am to 0 and 12 pm to 12, e.g. 9 pm becomes 9 + 12 = 21.
            hour = hour % 12 + (match.Groups[3].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
        }
        else if (hour > 23)
        {
            return false;
        }

        time = new TimeOnly(hour, minute);
        return true;
    }

    public static void Move(Meeting meeting, DateOnly date, TimeOnly? time)
    {
        // All-day meetings are stored at midnight.
        DateTime local = date.ToDateTime(time ?? TimeOnly.MinValue);
        // Only a set time is checked for falling in a clock gap of the local zone.
        if (time is not null && TimeZoneInfo.Local.IsInvalidTime(local))
        {
            throw new ArgumentException(TextCatalog.Get("该时间处于夏令时跳过的时段，请选择其他时间。"));
        }
        // The DateTime from DateOnly.ToDateTime is unspecified-kind, so this constructor applies
        // the local zone's offset for that moment.
        meeting.StartsAt = new DateTimeOffset(local);
        meeting.IsAllDay = time is null;
    }

    /// <summary>Adds days to the later of the meeting date and today.</summary>
    public static void Postpone(Meeting meeting, int days, DateOnly today)
    {
        if (days is < 1 or > 3650)
        {
            throw new ArgumentException(TextCatalog.Get("Enter 1 to 3650 days."));
        }
        if (meeting.StartsAt is null)
        {
            throw new ArgumentException(TextCatalog.Get("日期和时间必须填写。"));
        }

        DateOnly scheduled = DateOnly.FromDateTime(meeting.ScheduledLocalDate);
        // An overdue meeting moves from today: scheduled ten days ago and postponed three days, it
        // lands three days from today.
        DateOnly baseDate = scheduled < today ? today : scheduled;
        // The time of day is read from StartsAt in local time, and all-day meetings stay all-day.
        Move(meeting, baseDate.AddDays(days), meeting.IsAllDay ? null : TimeOnly.FromDateTime(meeting.StartsAt.Value.LocalDateTime));
        meeting.IsCompleted = false;
    }
}
