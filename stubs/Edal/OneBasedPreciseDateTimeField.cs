// Stand-in for EDAL's uk.ac.rdg.resc.edal.time.OneBasedPreciseDateTimeField: a precise field counted from 1 (day of month, month of year).
using org.joda.time;
using org.joda.time.field;

namespace uk.ac.rdg.resc.edal.time
{
    public class OneBasedPreciseDateTimeField : PreciseDateTimeField
    {
        public OneBasedPreciseDateTimeField(DateTimeFieldType type, DurationField unit, DurationField range) : base(type, unit, range)
        {
        }

        public override int get(long instant) => base.get(instant) + 1;

        public override int getMaximumValue() => base.getMaximumValue() + 1;
    }
}
