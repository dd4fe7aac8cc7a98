/*
 * Converts between DateTime and numeric date, time and date-time values read from binary records,
 * and decodes 80-bit extended floats into doubles.
 */
using System;

namespace ZenlaRio.Tools
{
    class CoverageExclude : Attribute
    {

    }

    [CoverageExclude]
    public class TypeConversions
    {
        internal static int DateDelta = 693593;
        internal static long TicksPerDay = TimeSpan.TicksPerDay;

        public static DateTime DelphiDateTimeToDateTime(double datetime)
        {
           // The input is rounded to a whole number, treated as milliseconds and reduced by one
           // day of ticks.
           return new DateTime(Convert.ToInt64(datetime) * TimeSpan.TicksPerMillisecond - TicksPerDay);
        }

        public static DateTime DelphiDateToDateTime(int idate)
        {
				// The value is decremented before it is scaled to whole days of ticks, so 1 maps
				// to tick 0 and 2 maps to one day later.
				idate--;
    			return new DateTime(Convert.ToInt64(idate * TicksPerDay));
        }

        public static DateTime DelphiTimeToDateTime(int itime)
        {
            long Ticks;
				Ticks = Convert.ToInt64(itime)*TimeSpan.TicksPerMillisecond;
           return new DateTime(Ticks);
        }
        
        public static double DateTimeToDelphiDate(DateTime iDate)
        {
         // Integer division drops the time of day before DateDelta is subtracted, so the result is
         // always a whole number of days.
         return (iDate.Ticks / TicksPerDay) - DateDelta;
        }

        public static double ExtendedAsBytesToDouble(ref Byte[] Buffer, int Start)
        {
           Byte[] ba = new Byte[10];
           // Reads ten bytes from Start, so Buffer needs at least Start + 10 bytes or Array.Copy
           // throws.
           Array.Copy(Buffer, Start, ba, 0, 10);
           // Bytes 0-7 hold the 64-bit mantissa; its explicit leading bit 63 is dropped and the
           // top 52 of the remaining bits become the double's fraction.
           Int64 lMan = (BitConverter.ToInt64(ba, 0) & 0x7fffffffffffffff) >> 11;
           // Bytes 8 and 9 form a little-endian 16-bit field, with the sign in bit 15 and an
           // exponent biased by 16383 below it. The exponent is rebiased to 1023 for the double.
           Int32 lExp = ba[8] | (ba[9] << 8);
           if ((lMan == 0) && (lExp == 0))
              return 0;
           int lSign = lExp >> 15;
           lExp = (lExp & 0x7fff) - 16383;
           // For 1.0 the bytes hold mantissa 0x8000000000000000 and field 0x3FFF, so lMan is 0,
           // lExp is 0 and the assembled bits are those of 1.0.
           return BitConverter.Int64BitsToDouble((((Int64)lSign << 63) | ((Int64)(lExp + 1023) << 52) | lMan));
        }
    }
}
