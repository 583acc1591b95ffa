namespace SqlServerTools.Data
{
	/// <summary>
	/// Trace columns by SQL Server's column ids. The names are the column names that
	/// fn_trace_gettable returns, so a trace row is read by field name.
	/// </summary>
	public enum TraceField
	{
		TextData = 1,
		ClientProcessID = 9,
		LoginName = 11,
		SPID = 12,
		Duration = 13,
		StartTime = 14,
		EndTime = 15,
		Reads = 16,
		Writes = 17,
		CPU = 18,
		EventClass = 27,
		EventSequence = 51
	}
}
