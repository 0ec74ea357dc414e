/*
 * Builds a Joda-Time chronology of 30-day months on top of FixedYearLengthChronology, passing it a
 * year length of 360. The static constructor runs the base class's static setup and then creates
 * one shared UTC instance, which getInstanceUTC returns. The private constructor derives a month
 * duration from the day duration and builds the day-of-month and month-of-year fields from it. The
 * months, dayOfMonth and monthOfYear overrides hand those out. The remaining public members
 * forward to the base class so they can be called on this type directly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
using org.joda.time;
using org.joda.time.field;
using org.joda.time.format;
using Class = java.lang.Class;

namespace uk.ac.rdg.resc.edal.time
{
    [Serializable]
    public sealed class ThreeSixtyDayChronology : FixedYearLengthChronology
    {
        /// <summary>
        /// Fixed month length, 30 days of the base's day duration; dayOfMonthField and
        /// monthOfYearField both use it as a unit or range.
        /// </summary>
        [Modifiers(Modifiers.Private | Modifiers.Final)]
        private DurationField monthDuration;

        [Modifiers(Modifiers.Private | Modifiers.Final)]
        private DateTimeField dayOfMonthField;

        [Modifiers(Modifiers.Private | Modifiers.Final)]
        private DateTimeField monthOfYearField;

        /// <summary>
        /// The shared instance, set once in the static constructor.
        /// </summary>
        [Modifiers(Modifiers.Private | Modifiers.Static | Modifiers.Final)]
        private static ThreeSixtyDayChronology INSTANCE_UTC;

        /// <summary>
        /// Hides the base's static setup with an empty body; the real base setup runs through
        /// FixedYearLengthChronology.__clinit() in the static constructor.
        /// </summary>
        [SpecialName]
        public static new void __clinit()
        {
        }

        /// <summary>
        /// Returns the same instance on every call.
        /// </summary>
        [LineNumberTable(91)]
        public static ThreeSixtyDayChronology getInstanceUTC()
        {
            return INSTANCE_UTC;
        }

        /// <summary>
        /// Private, so outside deserialization the static constructor is the only place an instance
        /// is created; 360 is handed to the base as the year length.
        /// </summary>
        [LineNumberTable(new byte[] { 159, 121, 130, 238, 48, 98, 159, 0, 98, 156, 98, 252, 74 })]
        private ThreeSixtyDayChronology() : base(360)
        {
            // Must be assigned first, because the next two fields are built from it. Assuming a
            // standard 86,400,000 ms day, this gives 30 × 86,400,000 = 2,592,000,000 ms, which
            // exceeds the int range, so the arithmetic stays in long.
            monthDuration = new PreciseDurationField(DurationFieldType.months(), 30L * days().getUnitMillis());
            // Day-of-month counts days inside a month: a month range of 30 days over a one-day
            // unit gives 30 values.
            dayOfMonthField = new OneBasedPreciseDateTimeField(DateTimeFieldType.dayOfMonth(), days(), monthDuration);
            // Month-of-year counts months inside a year: if years() spans 360 days, that is 360 /
            // 30 = 12 values.
            monthOfYearField = new OneBasedPreciseDateTimeField(DateTimeFieldType.monthOfYear(), monthDuration, years());
        }

        /// <summary>
        /// Replaces the base's month duration with the fixed 30-day one.
        /// </summary>
        [LineNumberTable(99)]
        public override DurationField months()
        {
            return monthDuration;
        }

        [LineNumberTable(107)]
        public override DateTimeField dayOfMonth()
        {
            return dayOfMonthField;
        }

        [LineNumberTable(112)]
        public override DateTimeField monthOfYear()
        {
            return monthOfYearField;
        }

        /// <summary>
        /// Returns the same text whatever zone is involved.
        /// </summary>
        [LineNumberTable(117)]
        public override string toString()
        {
            return "360-day Chronology in UTC";
        }

        /// <summary>
        /// The base class's static setup must finish before the constructor below runs, since that
        /// constructor calls base members such as days() and years().
        /// </summary>
        [LineNumberTable(82)]
        static ThreeSixtyDayChronology()
        {
            FixedYearLengthChronology.__clinit();
            INSTANCE_UTC = new ThreeSixtyDayChronology();
        }


        /// <summary>
        /// Used by deserialization; it passes the stored data to the base constructor and assigns
        /// none of this class's fields itself.
        /// </summary>
        [HideFromJava]
        protected ThreeSixtyDayChronology(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #region Access stubs for FixedYearLengthChronology

        /// <summary>
        /// Each stub re-exposes a base member as public on this type. Casting to the base binds the
        /// call to the base implementation; without the cast the call would resolve to this hiding
        /// method and recurse forever. The NameSig and HideFromJava attributes give the stub its
        /// Java name and signature and keep it out of Java reflection, stack walks and stack
        /// traces.
        /// </summary>
        [NameSig("<accessstub>0|millis", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField millis() => ((FixedYearLengthChronology)this).millis();

        [NameSig("<accessstub>1|seconds", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField seconds() => ((FixedYearLengthChronology)this).seconds();

        [NameSig("<accessstub>2|minutes", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField minutes() => ((FixedYearLengthChronology)this).minutes();

        [NameSig("<accessstub>3|hours", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField hours() => ((FixedYearLengthChronology)this).hours();

        [NameSig("<accessstub>4|halfdays", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField halfdays() => ((FixedYearLengthChronology)this).halfdays();

        /// <summary>
        /// The constructor calls this stub for the day duration that monthDuration and
        /// dayOfMonthField are built on.
        /// </summary>
        [NameSig("<accessstub>5|days", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField days() => ((FixedYearLengthChronology)this).days();

        [NameSig("<accessstub>6|weeks", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField weeks() => ((FixedYearLengthChronology)this).weeks();

        /// <summary>
        /// Supplies the range of monthOfYearField during construction.
        /// </summary>
        [NameSig("<accessstub>7|years", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField years() => ((FixedYearLengthChronology)this).years();

        [NameSig("<accessstub>8|centuries", "()Lorg.joda.time.DurationField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DurationField centuries() => ((FixedYearLengthChronology)this).centuries();

        [NameSig("<accessstub>9|millisOfSecond", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField millisOfSecond() => ((FixedYearLengthChronology)this).millisOfSecond();

        [NameSig("<accessstub>10|millisOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField millisOfDay() => ((FixedYearLengthChronology)this).millisOfDay();

        [NameSig("<accessstub>11|secondOfMinute", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField secondOfMinute() => ((FixedYearLengthChronology)this).secondOfMinute();

        [NameSig("<accessstub>12|secondOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField secondOfDay() => ((FixedYearLengthChronology)this).secondOfDay();

        [NameSig("<accessstub>13|minuteOfHour", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField minuteOfHour() => ((FixedYearLengthChronology)this).minuteOfHour();

        [NameSig("<accessstub>14|minuteOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField minuteOfDay() => ((FixedYearLengthChronology)this).minuteOfDay();

        [NameSig("<accessstub>15|hourOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField hourOfDay() => ((FixedYearLengthChronology)this).hourOfDay();

        [NameSig("<accessstub>16|hourOfHalfday", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField hourOfHalfday() => ((FixedYearLengthChronology)this).hourOfHalfday();

        [NameSig("<accessstub>17|halfdayOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField halfdayOfDay() => ((FixedYearLengthChronology)this).halfdayOfDay();

        [NameSig("<accessstub>18|clockhourOfDay", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField clockhourOfDay() => ((FixedYearLengthChronology)this).clockhourOfDay();

        [NameSig("<accessstub>19|clockhourOfHalfday", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField clockhourOfHalfday() => ((FixedYearLengthChronology)this).clockhourOfHalfday();

        [NameSig("<accessstub>20|dayOfWeek", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField dayOfWeek() => ((FixedYearLengthChronology)this).dayOfWeek();

        [NameSig("<accessstub>21|dayOfYear", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField dayOfYear() => ((FixedYearLengthChronology)this).dayOfYear();

        [NameSig("<accessstub>22|year", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField year() => ((FixedYearLengthChronology)this).year();

        [NameSig("<accessstub>23|yearOfCentury", "()Lorg.joda.time.DateTimeField;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeField yearOfCentury() => ((FixedYearLengthChronology)this).yearOfCentury();

        [NameSig("<accessstub>24|getZone", "()Lorg.joda.time.DateTimeZone;")]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new DateTimeZone getZone() => ((FixedYearLengthChronology)this).getZone();

        /// <summary>
        /// Forwards the zone to the base implementation; whatever chronology it returns comes
        /// straight back, without passing through the fields set up here.
        /// </summary>
        [NameSig
        (
            "<accessstub>25|withZone", 
            "(Lorg.joda.time.DateTimeZone;)Lorg.joda.time.Chronology;"
        )]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new Chronology withZone(DateTimeZone zone) => ((FixedYearLengthChronology)this).withZone(zone);

        [NameSig
        (
            "<accessstub>26|withUTC", 
            "()Lorg.joda.time.Chronology;"
        )]
        [HideFromJava(HideFromJavaFlags.Reflection | HideFromJavaFlags.StackWalk | HideFromJavaFlags.StackTrace)]
        public new Chronology withUTC() => ((FixedYearLengthChronology)this).withUTC();

        #endregion
    }
}
