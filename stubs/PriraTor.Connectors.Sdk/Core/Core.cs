// Stand-in for the host SDK (PriraTor.Connectors.Sdk): log levels, loggers and the action registry interface.
using System;

namespace PriraTor.Connectors.Sdk.Core
{
	/// <summary>
	/// Every level name the connectors use, each its own member.
	/// </summary>
	public enum LogLevel
	{
		All,
		Trace,
		Debug,
		DEBUG,
		DIAGNOSE,
		DebugOAuth,
		Function,
		Detail,
		Detailed,
		DETAILED,
		Enhanced,
		Info,
		Standard,
		UserVerbose,
		Warning,
		Warn,
		Error,
		ERROR,
		Errors,
		ConnectorError,
	}

	public interface ILogger
	{
		/// <summary>
		/// The message is a format string only when args are given.
		/// </summary>
		void LogDebugMessage(LogLevel level, string message, params object[] args);
	}

	public interface IContextBase : ILogger
	{
		/// <summary>
		/// With recursively set, inner exceptions are logged too.
		/// </summary>
		void LogException(LogLevel level, Exception exception, bool recursively = true);
	}

	/// <summary>
	/// The host's action registry; RegsiterType is spelt as its callers spell it.
	/// </summary>
	public interface IConnectorActions
	{
		void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface;
	}
}
