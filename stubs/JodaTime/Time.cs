// Stand-in for Joda-Time's org.joda.time types used by the EDAL chronologies in 002_org:
// Chronology, DateTimeZone, the field types and the abstract duration and date-time fields. Instants are milliseconds since 1970 UTC.
namespace org.joda.time
{
    public abstract class Chronology
    {
        public abstract DateTimeZone getZone();

        public abstract Chronology withZone(DateTimeZone zone);

        public abstract Chronology withUTC();
    }

    public sealed class DateTimeZone
    {
        /// <summary>
        /// UTC is the only zone in this stub; Joda-Time also builds other zones, for example
        /// through forID.
        /// </summary>
        public static readonly DateTimeZone UTC = new DateTimeZone("UTC");

        private readonly string _id;

        private DateTimeZone(string id) { _id = id; }

        public override string ToString() => _id;
    }

    /// <summary>
    /// Joda-Time also offers eras() and weekyears() and a getName() accessor; this stub has none of
    /// them.
    /// </summary>
    public sealed class DurationFieldType
    {
        private static readonly DurationFieldType Millis = new("millis"), Seconds = new("seconds"), Minutes = new("minutes"), Hours = new("hours"),
            Halfdays = new("halfdays"), Days = new("days"), Weeks = new("weeks"), Months = new("months"), Years = new("years"), Centuries = new("centuries");

        private readonly string _name;

        private DurationFieldType(string name) { _name = name; }

        public override string ToString() => _name;

        public static DurationFieldType millis() => Millis;
        public static DurationFieldType seconds() => Seconds;
        public static DurationFieldType minutes() => Minutes;
        public static DurationFieldType hours() => Hours;
        public static DurationFieldType halfdays() => Halfdays;
        public static DurationFieldType days() => Days;
        public static DurationFieldType weeks() => Weeks;
        public static DurationFieldType months() => Months;
        public static DurationFieldType years() => Years;
        public static DurationFieldType centuries() => Centuries;
    }

    public sealed class DateTimeFieldType
    {
        /// <summary>
        /// Joda-Time also has era, weekyear and week-of-weekyear field types among others; this
        /// stub omits them.
        /// </summary>
        private static readonly DateTimeFieldType MillisOfSecond = new("millisOfSecond"), MillisOfDay = new("millisOfDay"),
            SecondOfMinute = new("secondOfMinute"), SecondOfDay = new("secondOfDay"), MinuteOfHour = new("minuteOfHour"), MinuteOfDay = new("minuteOfDay"),
            HourOfDay = new("hourOfDay"), HourOfHalfday = new("hourOfHalfday"), HalfdayOfDay = new("halfdayOfDay"),
            ClockhourOfDay = new("clockhourOfDay"), ClockhourOfHalfday = new("clockhourOfHalfday"), DayOfWeek = new("dayOfWeek"),
            DayOfMonth = new("dayOfMonth"), DayOfYear = new("dayOfYear"), MonthOfYear = new("monthOfYear"), Year = new("year"), YearOfCentury = new("yearOfCentury");

        private readonly string _name;

        private DateTimeFieldType(string name) { _name = name; }

        public override string ToString() => _name;

        public static DateTimeFieldType millisOfSecond() => MillisOfSecond;
        public static DateTimeFieldType millisOfDay() => MillisOfDay;
        public static DateTimeFieldType secondOfMinute() => SecondOfMinute;
        public static DateTimeFieldType secondOfDay() => SecondOfDay;
        public static DateTimeFieldType minuteOfHour() => MinuteOfHour;
        public static DateTimeFieldType minuteOfDay() => MinuteOfDay;
        public static DateTimeFieldType hourOfDay() => HourOfDay;
        public static DateTimeFieldType hourOfHalfday() => HourOfHalfday;
        public static DateTimeFieldType halfdayOfDay() => HalfdayOfDay;
        public static DateTimeFieldType clockhourOfDay() => ClockhourOfDay;
        public static DateTimeFieldType clockhourOfHalfday() => ClockhourOfHalfday;
        public static DateTimeFieldType dayOfWeek() => DayOfWeek;
        public static DateTimeFieldType dayOfMonth() => DayOfMonth;
        public static DateTimeFieldType dayOfYear() => DayOfYear;
        public static DateTimeFieldType monthOfYear() => MonthOfYear;
        public static DateTimeFieldType year() => Year;
        public static DateTimeFieldType yearOfCentury() => YearOfCentury;
    }

    /// <summary>A unit of time (e.g. days), with its length in milliseconds.</summary>
    public abstract class DurationField
    {
        public abstract DurationFieldType getType();

        public abstract long getUnitMillis();

        public override string ToString() => "DurationField[" + getType() + "]";
    }

    /// <summary>A calendar field (e.g. day of month) read from an instant.</summary>
    public abstract class DateTimeField
    {
        public abstract DateTimeFieldType getType();

        public abstract int get(long instant);

        public abstract int getMaximumValue();

        public override string ToString() => "DateTimeField[" + getType() + "]";
    }
}

namespace org.joda.time.field
{
    public class PreciseDurationField : DurationField
    {
        private readonly DurationFieldType _type;
        private readonly long _unitMillis;

        public PreciseDurationField(DurationFieldType type, long unitMillis)
        {
            _type = type;
            _unitMillis = unitMillis;
        }

        public override DurationFieldType getType() => _type;

        public override long getUnitMillis() => _unitMillis;
    }

    /// <summary>A zero-based field counting units within a range: value = (instant / unit) mod (range / unit).</summary>
    public class PreciseDateTimeField : DateTimeField
    {
        private readonly DateTimeFieldType _type;
        private readonly long _unitMillis;
        private readonly int _range;

        /// <summary>
        /// Joda-Time throws IllegalArgumentException when the unit is under 1 ms or the effective
        /// range is under 2 units; this stub checks neither.
        /// </summary>
        public PreciseDateTimeField(DateTimeFieldType type, DurationField unit, DurationField range)
        {
            _type = type;
            _unitMillis = unit.getUnitMillis();
            _range = (int)(range.getUnitMillis() / _unitMillis);
        }

        public override DateTimeFieldType getType() => _type;

        public override int get(long instant)
        {
            long units = instant >= 0 ? instant / _unitMillis : (instant + 1) / _unitMillis - 1;
            return (int)((units % _range + _range) % _range);
        }

        public override int getMaximumValue() => _range - 1;
    }

    /// <summary>A field whose zero value reads as its maximum + 1 (hour 0 as clock hour 24 or 12).</summary>
    public class ZeroIsMaxDateTimeField : DateTimeField
    {
        private readonly DateTimeField _field;
        private readonly DateTimeFieldType _type;

        /// <summary>
        /// Joda-Time throws IllegalArgumentException unless the wrapped field's minimum value is 0;
        /// this stub does not check.
        /// </summary>
        public ZeroIsMaxDateTimeField(DateTimeField field, DateTimeFieldType type)
        {
            _field = field;
            _type = type;
        }

        public override DateTimeFieldType getType() => _type;

        public override int get(long instant)
        {
            int value = _field.get(instant);
            return value == 0 ? getMaximumValue() : value;
        }

        public override int getMaximumValue() => _field.getMaximumValue() + 1;
    }
}

namespace org.joda.time.format
{
    // The converted EDAL files import this namespace; they use nothing from it.
    internal static class ImportedNamespace
    {
    }
}
