/*
 * Holds a span in years, months, days, hours and minutes as separate integers and renders it as
 * readable text. ToString asks the helper for each unit in order from largest to smallest, skips
 * zero units, and joins the rest with commas.
 */
using System;
using System.Collections.Generic;

namespace ValsaRix
{
    public class ExtendedTimeSpan
    {
		public int Years { get; set; }
		public int Months { get; set; }
		public int Days { get; set; }
		public int Hours { get; set; }
		public int Minutes { get; set; }

        public ExtendedTimeSpan() { }

		/// <summary>
		/// Example: Years 1, Days 3, all others 0 gives "1 Year, 3 Days".
		/// </summary>
		public override string ToString()
		{
            List<string> vls = new List<string>();
			vls.AddRange(ToStringHelper(Years, "Year", "Years"));
			vls.AddRange(ToStringHelper(Months, "Month", "Months"));
			vls.AddRange(ToStringHelper(Days, "Day", "Days"));
			vls.AddRange(ToStringHelper(Hours, "Hour", "Hours"));
			vls.AddRange(ToStringHelper(Minutes, "Minute", "Minutes"));

			string sVal = "";
			if (vls.Count > 0)
			{
				foreach (string s in vls)
				{
					// sVal is empty only before the first part is added, so the separator goes
					// between parts and never leads.
					if(!string.IsNullOrWhiteSpace(sVal))
					{
						sVal += ", ";
					}
                    sVal += s;
				}
				return sVal;
			}
			// Reached only when every unit is zero.
			return "No time";
		}

        public List<string> ToStringHelper(int vl, string singular, string multiple)
        {
            // An empty list makes AddRange add nothing, which drops zero units from the output.
            if (vl == 0) return new List<string>();
            // Plural is chosen on the absolute value: -1 gives "-1 Year" and -2 gives "-2 Years".
            return new List<string> { vl + " " + (Math.Abs(vl) > 1 ? multiple : singular) };
        }

        /// <summary>
        /// Hours and Minutes keep their default of 0 here.
        /// </summary>
        public ExtendedTimeSpan(int years, int months, int days)
        {
            Years = years;
            Months = months;
            Days = days;

        }

        public ExtendedTimeSpan(int years, int months, int days, int hours, int minutes)
        {
	        Years = years;
	        Months = months;
	        Days = days;
	        Hours = hours;
	        Minutes = minutes;
        }
	}
}
