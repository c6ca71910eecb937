/*
 * Times consecutive steps with one Stopwatch, appending each step's duration to a text log such as
 * "load: 12.50 ms.; save: 3.00 ms. [disk]".
 */
using System.Diagnostics;

namespace RALDAZA
{
    public class StepDurations
    {
        public double TotalElapsed { get { return this.Stopwatch.Elapsed.TotalMilliseconds; } }
        public string StepDurationsInfo = "";
        /// <summary>
        /// Stopwatch reading in ms at the last Start or AddStep; each step's duration is measured
        /// from it.
        /// </summary>
        private double LastElapsed = 0.0;

        public Stopwatch Stopwatch = new Stopwatch();

        public void Start()
        {
            this.Stopwatch.Start();
            // The Stopwatch is not reset, so Start resumes it; moving the mark here means the next
            // step counts only time from this call.
            LastElapsed = this.Stopwatch.Elapsed.TotalMilliseconds;
        }

        public void Stop()
        {
            this.Stopwatch.Stop();
        }

        public void AddStep(string stepInfo, string stepMoreInfo = null)
        {
            if (StepDurationsInfo.Length > 0)
            {
                StepDurationsInfo += "; ";
            }

            StepDurationsInfo += stepInfo + ": " + (this.Stopwatch.Elapsed.TotalMilliseconds - LastElapsed).ToString("0.00") + " ms.";
            if (stepMoreInfo != null)
            {
                StepDurationsInfo += " [" + stepMoreInfo + "]";
            }
            
            LastElapsed = this.Stopwatch.Elapsed.TotalMilliseconds;
        }
    }
}
