using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace TorbeRo.Base.Schedule
{
	/// <summary>
	/// When a plan runs.
	/// </summary>
	public class ScheduleSettings
	{
		public ScheduleSettings()
		{
			RecurType = RecurType.Once;
			WeekDays = new List<DayOfWeek>();
			RepeatEvery = 1;
			DayOfMonth = 1;
			DailyTillHour = 23;
			DailyTillMinutes = 59;
		}

		public bool Enabled { get; set; }

		public RecurType RecurType { get; set; }

		/// <summary>
		/// The date and time of a single run; for the calendar types, the first day they apply.
		/// </summary>
		public DateTime OnceDate { get; set; }

		/// <summary>
		/// Every how many days, weeks, months or years the plan runs.
		/// </summary>
		public int RepeatEvery { get; set; }

		public List<DayOfWeek> WeekDays { get; set; }

		/// <summary>
		/// The weekday of a monthly run, in the week given by WeekNumber.
		/// </summary>
		public DayOfWeek DayOfWeek { get; set; }

		public WeekNumber WeekNumber { get; set; }

		/// <summary>
		/// The day of a DayOfMonth run; int.MaxValue for the month's last day.
		/// </summary>
		public int DayOfMonth { get; set; }

		public int Hour { get; set; }

		public int Minutes { get; set; }

		public int Seconds { get; set; }

		/// <summary>
		/// The plan runs again and again on the day, every DailyRecurrencePeriod minutes between the
		/// DailyFrom and DailyTill times, instead of once at Hour:Minutes.
		/// </summary>
		public bool DailyRecurrence { get; set; }

		public int DailyRecurrencePeriod { get; set; }

		public int DailyFromHour { get; set; }

		public int DailyFromMinutes { get; set; }

		public int DailyTillHour { get; set; }

		public int DailyTillMinutes { get; set; }

		/// <summary>
		/// A run is stopped after this long; TimeSpan.Zero for no limit.
		/// </summary>
		[XmlIgnore]
		public TimeSpan StopAfter { get; set; }

		[XmlElement( "StopAfter" )]
		public long StopAfterTicks
		{
			get { return StopAfter.Ticks; }
			set { StopAfter = new TimeSpan( value ); }
		}

		/// <summary>
		/// The schedule in words, one line for the days, one for the times of day, and one for each
		/// limit that is set.
		/// </summary>
		public override string ToString()
		{
			var lines = new List<string>();
			string every = RepeatEvery > 1 ? "Every " + RepeatEvery + " " : "Every ";
			switch ( RecurType )
			{
				case RecurType.Once:
					return "Once at " + OnceDate.ToString( "yyyy-MM-dd HH:mm" );
				case RecurType.RealTime:
					return "Real-time";
				case RecurType.Daily:
					lines.Add( every + ( RepeatEvery > 1 ? "days" : "day" ) );
					break;
				case RecurType.Weekly:
					lines.Add( every + ( RepeatEvery > 1 ? "weeks" : "week" ) + " on " + string.Join( ", ", WeekDays.Select( day => day.ToString() ).ToArray() ) );
					break;
				case RecurType.Monthly:
					lines.Add( every + ( RepeatEvery > 1 ? "months" : "month" ) + " on the " + WeekNumber + " " + DayOfWeek );
					break;
				case RecurType.DayOfMonth:
					lines.Add( every + ( RepeatEvery > 1 ? "months" : "month" ) + " on " + ( DayOfMonth == int.MaxValue ? "the last day" : "day " + DayOfMonth ) );
					break;
				case RecurType.Yearly:
					lines.Add( every + ( RepeatEvery > 1 ? "years" : "year" ) + " on " + OnceDate.ToString( "MMMM d" ) );
					break;
			}
			if ( DailyRecurrence )
				lines.Add( string.Format( "Every {0} minutes from {1:00}:{2:00} till {3:00}:{4:00}", DailyRecurrencePeriod, DailyFromHour, DailyFromMinutes, DailyTillHour, DailyTillMinutes ) );
			else
				lines.Add( string.Format( "At {0:00}:{1:00}", Hour, Minutes ) );
			if ( OnceDate != DateTime.MinValue && RecurType != RecurType.Yearly )
				lines.Add( "Starting " + OnceDate.ToString( "yyyy-MM-dd" ) );
			if ( StopAfter > TimeSpan.Zero )
				lines.Add( string.Format( "Stop after {0}:{1:00}", (int)StopAfter.TotalHours, StopAfter.Minutes ) );
			return string.Join( Environment.NewLine, lines.ToArray() );
		}
	}

	public enum RecurType
	{
		Once,
		Daily,
		Weekly,
		Monthly,
		Yearly,
		DayOfMonth,
		RealTime
	}

	/// <summary>
	/// The week of the month a monthly run falls in.
	/// </summary>
	public enum WeekNumber
	{
		First,
		Second,
		Third,
		Fourth,
		Penultimate,
		Last
	}
}
