/*
 * Turns an integer count into short text with a 1024-based unit.
 */
namespace BlockData
{
    public class PrintBigNumber
    {
        static readonly int K = 1024;
        static readonly int M = K * K;
        static readonly int G = M * K;

        public static string Format(int b)
        {
            return Format(b, true);
        }
        /// <summary>
        /// Example: 1536 gives "1.5 KB", or "1.5 K" when areBytes is false. 5 gives "5 B", and
        /// values below 1024, including negative ones, are printed unscaled.
        /// </summary>
        public static string Format(int b, bool areBytes)
        {
            if (b < K)
                return b + (areBytes ? " B" : "");
            else if (b < M)
                return Format((float)b / K) + (areBytes ? " KB" : " K");
            else if (b < G)
                return Format((float)b / M) + (areBytes ? " MB" : " M");
            else
                return Format((float)b / G) + (areBytes ? " GB" : " G");
        }
        /// <summary>
        /// One decimal place, rounded.
        /// </summary>
        static string Format(float f)
        {
            return f.ToString("0.0");
        }
    }//class
}//namespace
