/*
 * Converts the Stopwatch counter to milliseconds; multiplying before dividing keeps precision, so
 * 25,000,000 ticks at 10 MHz give 2500.
 */
using System.Diagnostics;

namespace SerialDebugger3
{
    //--------------
    // 汎用ユーティリティ
    //--------------
    public static class GeneralUtils
    {
        //--------------
        // システムティック(ms)取得
        //--------------
        public static long getSysTickMs()
        {
            return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }
    }
}
