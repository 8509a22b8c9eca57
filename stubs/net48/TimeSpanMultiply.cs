// Stand-in for the TimeSpan * double operator (.NET Core 2.0+), which net48 lacks.
namespace System;

internal static class TimeSpanMultiply
{
    extension(TimeSpan)
    {
        /// <summary>Интервал, умноженный на коэффициент.</summary>
        public static TimeSpan operator *(TimeSpan timeSpan, double factor) => TimeSpan.FromTicks((long)Math.Round(timeSpan.Ticks * factor));
    }
}
