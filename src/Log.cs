using System;

namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Verbose
	}

	/// <summary>Prints what the update steps report.</summary>
	public class Listener
	{
		public void Log(LogLevel level, string format, params object[] args)
		{
			Console.WriteLine($"{level}: {string.Format(format, args)}");
		}
	}
}
