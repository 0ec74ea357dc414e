// Stand-in for EDAL's uk.ac.rdg.resc.edal.time.FixedYearLengthChronology (as converted by IKVM): a UTC chronology
// in which every year has the same number of days, counted from 1970; subclasses say how a year splits into months.
using System.Runtime.Serialization;
using org.joda.time;
using org.joda.time.field;

namespace uk.ac.rdg.resc.edal.time
{
    [Serializable]
    public abstract class FixedYearLengthChronology : Chronology, ISerializable
    {
        private const long MillisPerDay = 86400000L;

        private readonly int _daysInYear;
        private DurationField _millis, _seconds, _minutes, _hours, _halfdays, _days, _weeks, _years, _centuries;
        private DateTimeField _millisOfSecond, _millisOfDay, _secondOfMinute, _secondOfDay, _minuteOfHour, _minuteOfDay, _hourOfDay, _hourOfHalfday,
            _halfdayOfDay, _clockhourOfDay, _clockhourOfHalfday, _dayOfWeek, _dayOfYear, _year, _yearOfCentury;

        protected FixedYearLengthChronology(int daysInYear)
        {
            _daysInYear = daysInYear;
            _millis = new PreciseDurationField(DurationFieldType.millis(), 1L);
            _seconds = new PreciseDurationField(DurationFieldType.seconds(), 1000L);
            _minutes = new PreciseDurationField(DurationFieldType.minutes(), 60000L);
            _hours = new PreciseDurationField(DurationFieldType.hours(), 3600000L);
            _halfdays = new PreciseDurationField(DurationFieldType.halfdays(), 12 * 3600000L);
            _days = new PreciseDurationField(DurationFieldType.days(), MillisPerDay);
            _weeks = new PreciseDurationField(DurationFieldType.weeks(), 7 * MillisPerDay);
            _years = new PreciseDurationField(DurationFieldType.years(), daysInYear * MillisPerDay);
            _centuries = new PreciseDurationField(DurationFieldType.centuries(), 100 * daysInYear * MillisPerDay);

            _millisOfSecond = new PreciseDateTimeField(DateTimeFieldType.millisOfSecond(), _millis, _seconds);
            _millisOfDay = new PreciseDateTimeField(DateTimeFieldType.millisOfDay(), _millis, _days);
            _secondOfMinute = new PreciseDateTimeField(DateTimeFieldType.secondOfMinute(), _seconds, _minutes);
            _secondOfDay = new PreciseDateTimeField(DateTimeFieldType.secondOfDay(), _seconds, _days);
            _minuteOfHour = new PreciseDateTimeField(DateTimeFieldType.minuteOfHour(), _minutes, _hours);
            _minuteOfDay = new PreciseDateTimeField(DateTimeFieldType.minuteOfDay(), _minutes, _days);
            _hourOfDay = new PreciseDateTimeField(DateTimeFieldType.hourOfDay(), _hours, _days);
            _hourOfHalfday = new PreciseDateTimeField(DateTimeFieldType.hourOfHalfday(), _hours, _halfdays);
            _halfdayOfDay = new PreciseDateTimeField(DateTimeFieldType.halfdayOfDay(), _halfdays, _days);
            _clockhourOfDay = new ZeroIsMaxDateTimeField(_hourOfDay, DateTimeFieldType.clockhourOfDay());
            _clockhourOfHalfday = new ZeroIsMaxDateTimeField(_hourOfHalfday, DateTimeFieldType.clockhourOfHalfday());
            _dayOfWeek = new DayOfWeekField(_days);
            _dayOfYear = new OneBasedPreciseDateTimeField(DateTimeFieldType.dayOfYear(), _days, _years);
            _year = new YearField(DateTimeFieldType.year(), _years.getUnitMillis(), 1970, int.MaxValue);
            _yearOfCentury = new YearField(DateTimeFieldType.yearOfCentury(), _years.getUnitMillis(), 1970, 99);
        }

        protected FixedYearLengthChronology(SerializationInfo info, StreamingContext context) : this(info.GetInt32("daysInYear"))
        {
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("daysInYear", _daysInYear);

        /// <summary>IKVM's class-initialisation hook; the fields above are set per instance, so there is nothing to do.</summary>
        public static void __clinit()
        {
        }

        public abstract DurationField months();

        public abstract DateTimeField dayOfMonth();

        public abstract DateTimeField monthOfYear();

        public abstract string toString();

        public override string ToString() => toString();

        public DurationField millis() => _millis;
        public DurationField seconds() => _seconds;
        public DurationField minutes() => _minutes;
        public DurationField hours() => _hours;
        public DurationField halfdays() => _halfdays;
        public DurationField days() => _days;
        public DurationField weeks() => _weeks;
        public DurationField years() => _years;
        public DurationField centuries() => _centuries;

        public DateTimeField millisOfSecond() => _millisOfSecond;
        public DateTimeField millisOfDay() => _millisOfDay;
        public DateTimeField secondOfMinute() => _secondOfMinute;
        public DateTimeField secondOfDay() => _secondOfDay;
        public DateTimeField minuteOfHour() => _minuteOfHour;
        public DateTimeField minuteOfDay() => _minuteOfDay;
        public DateTimeField hourOfDay() => _hourOfDay;
        public DateTimeField hourOfHalfday() => _hourOfHalfday;
        public DateTimeField halfdayOfDay() => _halfdayOfDay;
        public DateTimeField clockhourOfDay() => _clockhourOfDay;
        public DateTimeField clockhourOfHalfday() => _clockhourOfHalfday;
        public DateTimeField dayOfWeek() => _dayOfWeek;
        public DateTimeField dayOfYear() => _dayOfYear;
        public DateTimeField year() => _year;
        public DateTimeField yearOfCentury() => _yearOfCentury;

        /// <summary>These chronologies only exist in UTC.</summary>
        public override DateTimeZone getZone() => DateTimeZone.UTC;

        public override Chronology withUTC() => this;

        public override Chronology withZone(DateTimeZone zone) =>
            zone == DateTimeZone.UTC ? this : throw new ArgumentException("This chronology supports UTC only", nameof(zone));

        // Day of week 1 (Monday) .. 7 (Sunday); 1 January 1970 was a Thursday.
        private sealed class DayOfWeekField : PreciseDateTimeField
        {
            private const long ThreeDays = 3 * MillisPerDay;

            public DayOfWeekField(DurationField days) : base(DateTimeFieldType.dayOfWeek(), days, new PreciseDurationField(DurationFieldType.weeks(), 7 * MillisPerDay))
            {
            }

            public override int get(long instant) => base.get(instant + ThreeDays) + 1;

            public override int getMaximumValue() => 7;
        }

        // Year number from 1970 (year) or its last two digits (yearOfCentury).
        private sealed class YearField : DateTimeField
        {
            private readonly DateTimeFieldType _type;
            private readonly long _yearMillis;
            private readonly int _epochYear, _maximum;

            public YearField(DateTimeFieldType type, long yearMillis, int epochYear, int maximum)
            {
                _type = type;
                _yearMillis = yearMillis;
                _epochYear = epochYear;
                _maximum = maximum;
            }

            public override DateTimeFieldType getType() => _type;

            public override int get(long instant)
            {
                long year = _epochYear + (instant >= 0 ? instant / _yearMillis : (instant + 1) / _yearMillis - 1);
                return _type == DateTimeFieldType.yearOfCentury() ? (int)((year % 100 + 100) % 100) : (int)year;
            }

            public override int getMaximumValue() => _maximum;
        }
    }
}
