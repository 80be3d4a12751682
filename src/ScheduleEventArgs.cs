using System;
using System.Runtime.Serialization;

namespace Telbezo.Palplus.Scheduler
{
	/// <summary>
	/// Argument class for the schedule events
	/// </summary>
	[DataContract, Serializable()]
	public class ScheduleEventArgs : EventArgs
	{
		/// <summary>
		/// constructor for ScheduleEventArgs class
		/// </summary>
		public ScheduleEventArgs ()
		{

		}

		/// <summary>
		///  constructor for ScheduleEventArgs class
		/// </summary>
		/// <param name="runtimeEvent">Schedule - runtimeEvent</param>
		/// <param name="timestamp">Schedule - timestamp</param>
		public ScheduleEventArgs (ScheduleRuntimeEvent runtimeEvent, int actionblockId, DateTime timestamp)
		{

			// Properties have public setters for DataContract deserialization. The parameterless
			// constructor leaves ActionBlockId at 0 and TimeStamp at DateTime.MinValue.
			TimeStamp = timestamp;
			Event = runtimeEvent;
		    ActionBlockId = actionblockId;   
		}


		/// <summary>
		/// Schedule - Identifier of executing action block as defined in the .method file
		/// </summary>
		[DataMember]
		public int ActionBlockId {get; set;}
	
		/// <summary>
		/// Schedule - runtimeEvent
		/// </summary>
		[DataMember]
		public ScheduleRuntimeEvent Event {get; set;}

		/// <summary>
		/// Schedule - timestamp
		/// </summary>
		[DataMember]
		public DateTime TimeStamp {get; set;}	

	}
}
