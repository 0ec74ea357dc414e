// Builds a few of 002's Java annotation attributes with values, prints them through their Java interfaces,
// and prints a date in the 360-day calendar.
// Usage: dotnet run --project examples/OrgAttributes -- [days since 1970-01-01 in the 360-day calendar]
using com.fasterxml.jackson.annotation;
using javax.annotation;
using org.checkerframework.checker.units.qual;
using org.checkerframework.common.value.qual;
using uk.ac.rdg.resc.edal.time;

radians angle = new radiansAttribute(Prefix.__Enum.milli);
JsonProperty property = new JsonPropertyAttribute("slideName") { index = 1, access = JsonProperty.Access.__Enum.READ_ONLY };
Nonnull nonnull = new NonnullAttribute { when = javax.annotation.meta.When.__Enum.MAYBE };
MinLen minLen = new MinLenAttribute(new object[] { (byte)64, "Lorg/checkerframework/common/value/qual/MinLen;", "value", 3 });

Console.WriteLine($"{angle}: prefix {angle.value().name()}");
Console.WriteLine($"{property}: value {property.value()}, index {property.index()}, access {property.access().name()}, required {property.required()}");
Console.WriteLine($"{nonnull}: when {nonnull.when().name()}");
Console.WriteLine($"{minLen} (from a definition array): value {minLen.value()}");

var chronology = ThreeSixtyDayChronology.getInstanceUTC();
long days = args.Length > 0 ? long.Parse(args[0]) : 20000;
long instant = days * chronology.days().getUnitMillis();
Console.WriteLine($"{chronology.toString()}: day {days} after 1970-01-01 is {chronology.year().get(instant):D4}-{chronology.monthOfYear().get(instant):D2}-{chronology.dayOfMonth().get(instant):D2}"
    + $" (day {chronology.dayOfYear().get(instant)} of {chronology.years().getUnitMillis() / chronology.days().getUnitMillis()})");
