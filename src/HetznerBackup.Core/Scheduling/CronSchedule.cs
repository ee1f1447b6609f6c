using System.Diagnostics.CodeAnalysis;
using Cronos;

namespace HetznerBackup.Core.Scheduling;

/// <summary>
/// A parsed five-field cron expression (minute hour day-of-month month day-of-week, or a macro such
/// as <c>@daily</c>) read in one time zone, so "0 2 * * *" means 02:00 on that zone's clock, daylight
/// saving included.
/// </summary>
public sealed class CronSchedule
{
    private readonly CronExpression _expression;
    private readonly TimeZoneInfo _timeZone;

    private CronSchedule(CronExpression expression, TimeZoneInfo timeZone)
    {
        _expression = expression;
        _timeZone = timeZone;
    }

    /// <summary>
    /// Parses <paramref name="expression"/>. On failure <paramref name="error"/> is a sentence to show
    /// to the person who typed it; on success it is null. A null <paramref name="timeZone"/> means
    /// this machine's local time.
    /// </summary>
    public static bool TryParse(
        string expression,
        [NotNullWhen(true)] out CronSchedule? schedule,
        [NotNullWhen(false)] out string? error,
        TimeZoneInfo? timeZone = null)
    {
        schedule = null;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Enter a schedule, for example \"0 2 * * *\" for 02:00 every day.";
            return false;
        }

        var text = expression.Trim();
        try
        {
            schedule = new CronSchedule(CronExpression.Parse(text, CronFormat.Standard), timeZone ?? TimeZoneInfo.Local);
            error = null;
            return true;
        }
        catch (CronFormatException exception)
        {
            error = $"\"{text}\" is not a schedule: {exception.Message} " +
                    "Use five fields (minute hour day-of-month month day-of-week), for example \"0 2 * * *\".";
            return false;
        }
    }

    /// <summary>The first occurrence strictly after <paramref name="after"/>; null if there is none.</summary>
    public DateTimeOffset? Next(DateTimeOffset after) => _expression.GetNextOccurrence(after, _timeZone);

    /// <summary>
    /// The latest occurrence after <paramref name="from"/> and no later than <paramref name="to"/>
    /// (an occurrence exactly at <paramref name="from"/> is not counted, one exactly at
    /// <paramref name="to"/> is); null if none falls in that span.
    /// </summary>
    public DateTimeOffset? LastBetween(DateTimeOffset from, DateTimeOffset to)
    {
        if (to <= from)
        {
            return null;
        }

        var last = _expression.GetPreviousOccurrence(to, _timeZone, inclusive: true);
        return last > from ? last : null;
    }

}
