using System;

namespace TorbeRo.Backup.Engine.Utils
{
	/// <summary>
	/// Event data that carries one value.
	/// </summary>
	public class EventArgs<T> : EventArgs
	{
		public EventArgs( T value )
		{
			Params = value;
		}

		public T Params { get; }
	}
}
