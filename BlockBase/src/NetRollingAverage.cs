/*
 * Keeps a fixed-size ring buffer of float samples with a running sum, so the average of the most
 * recent samples is read in constant time. FillRatio reports how much of the buffer has been
 * written since construction or Reset, and IsCurrentIndexMultipleOf lets callers act every N
 * samples.
 */
namespace BlockBase
{
    public class NetRollingAverage
    {
        /// <summary>
        /// Ring buffer; its length, set once in the constructor, is the window size.
        /// </summary>
        float[] sampleValues;
        int sampleCount;
        float valueSum;
        int currentPosition;

        public NetRollingAverage(int sampleCount)
        {
            this.sampleValues = new float[sampleCount];
        }

        public void Reset()
        {
            sampleCount = 0;
            currentPosition = 0;
            valueSum = 0;

            for (int i = 0; i < sampleValues.Length; i++)
                sampleValues[i] = 0f;
        }

        public bool IsCurrentIndexMultipleOf(int multiple)
        {
            return currentPosition % multiple == 0;
        }

        public float FillRatio { get { return (float)sampleCount / sampleValues.Length; } }

        /// <summary>
        /// Overwrites the oldest slot and adjusts the sum by the difference, e.g. window 4 after 2
        /// and 4: sum 6, count 2, average 3. On wrap the sum is rebuilt from all slots, so float
        /// drift cannot accumulate across laps.
        /// </summary>
        public void AddValue(float newValue)
        {
            valueSum -= sampleValues[currentPosition];
            valueSum += newValue;

            sampleValues[currentPosition] = newValue;
            currentPosition++;
            // Count only grows until it reaches the window length.
            if (currentPosition > sampleCount)
                sampleCount = currentPosition;
            if (currentPosition >= sampleValues.Length)
            {
                currentPosition = 0;

                // recompute sum to avoid precision error
                valueSum = 0;
                foreach (float val in sampleValues)
                    valueSum += val;
            }            
        }

        public float AverageValue
        {
            get
            {
                if (sampleCount == 0)
                    return 0f;
                return valueSum / sampleCount;
            }
        }
    }
}
