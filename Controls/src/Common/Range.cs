using System;
using System.Collections;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
	/// Provides a simple range interface that returns IEnumerable<int>
    /// </summary>
    /// <example>new Range(0, 10).Step(2).Do(x => Console.WriteLine(x))</example>
	public class Range : IEnumerable<int>
    {
        private readonly int start;
        private int stop;
        private int step;

        public Range(int start, int stop, int step)
        {
            this.start = start;
            this.stop = stop;
            this.step = step;
        }

        /// <summary>
        /// A single-value range: start equals stop, so it yields just start.
        /// </summary>
        public Range(int start) : this(start, start, 0) {}
        public Range(int start, int stop) : this(start, stop, 0) { }

		/// <summary>Defines the beginning of the Range.</summary>
		/// <example>Range.From(1).To(10)</example>
		/// <param name="startRange">The beginning of the range (inclusive).</param>
		/// <returns>A new <see cref="Range"/>.</returns>
		public static Range From(int startRange)
		{
			return new Range(startRange);
		}

        /// <summary>Defines the end of the Range.</summary>
        /// <example>From(1).To(10)</example>
        /// <param name="endRange">The end of the range (inclusive).</param>
        public Range To(int endRange)
        {
            // To and Step mutate this instance and return it, so a shared Range changes for every
            // holder.
            stop = endRange;
            return this;
        }

        /// <summary>Defines the increment to be applied.</summary>
        /// <example>From(1).To(10).Step(2)</example>
        /// <param name="step">The step increment.</param>
        public Range Step(int step)
        {
            this.step = step;
            return this;
        }

		/// <summary>
		/// Do an action for each integer in the range
		/// </summary>
		/// <example>Range.From(0).To(10).Do(x => Console.WriteLine(x));</example>
		/// <param name="f">An action taking an integer parameter</param>
		public void Do(Action<int> f) {
			foreach (int i in this) {
				f(i);		
			}
		}
		
		/// <summary>
		/// Get an enumerator for the range
		/// </summary>
		public IEnumerator<int> GetEnumerator()
		{
			// make an educated guess about the step
			var step = this.step;
			if (step == 0)
				step = start <= stop ? 1 : -1;
			
			var current = start;
			// Both bounds are inclusive: From(0).To(10).Step(3) gives 0, 3, 6, 9; a step whose
			// sign points away from stop yields only start.
			if (step > 0)
			{
				// Checking current >= start also stops the loop when current += step overflows
				// past int.MaxValue and wraps negative.
				while (current >= start && current <= stop)
				{
					yield return current;
					current += step;
				}
			}
			else while (current >= stop && current <= start)
			{
				yield return current;
				current += step;
			}
		}
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
    }    
}
