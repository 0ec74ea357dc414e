/*
 * Checks the UTC 360-day chronology against millisecond instants counted from 0, along with its
 * name and its single shared instance.
 */
using uk.ac.rdg.resc.edal.time;

namespace Org.Tests;

// The 360-day calendar, twelve months of 30 days, in UTC.
public class ThreeSixtyDayChronologyTests
{
    [Fact]
    public void YearsHaveTwelveMonthsOfThirtyDays()
    {
        ThreeSixtyDayChronology chronology = ThreeSixtyDayChronology.getInstanceUTC();
        long day = chronology.days().getUnitMillis();

        // 30 days after instant 0 is month 2, day 1, and one millisecond earlier is still month 1,
        // day 30.
        Assert.Equal((2, 1), (chronology.monthOfYear().get(30 * day), chronology.dayOfMonth().get(30 * day)));
        Assert.Equal((1, 30), (chronology.monthOfYear().get(30 * day - 1), chronology.dayOfMonth().get(30 * day - 1)));
        Assert.Equal(30 * day, chronology.months().getUnitMillis());
        Assert.Equal(360 * day, chronology.years().getUnitMillis());
        // Year 1971 begins 360 days in. One millisecond before 0 falls on day 30 of month 12 of
        // 1969, since no month has a 31st day.
        Assert.Equal((1971, 1, 1), (chronology.year().get(360 * day), chronology.monthOfYear().get(360 * day), chronology.dayOfMonth().get(360 * day)));
        Assert.Equal((1969, 12, 30), (chronology.year().get(-1), chronology.monthOfYear().get(-1), chronology.dayOfMonth().get(-1)));
        Assert.Equal("360-day Chronology in UTC", chronology.toString());
        // getInstanceUTC returns the same instance each time, and withUTC returns it unchanged.
        Assert.Same(chronology, ThreeSixtyDayChronology.getInstanceUTC());
        Assert.Same(chronology, chronology.withUTC());
    }
}
