// Stand-in for the host SDK (PriraTor.Connectors.Sdk): a host's context, logging to a text writer (the console by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Hosting
{
	/// <summary>
	/// One context for client and service connectors. Placeholders holds the values that replace
	/// &lt;&lt;name&gt;&gt; (names ignore case; a name without a value gives empty text).
	/// </summary>
	public class HostContext : Client.IContext, Service.IContext
	{
		private static readonly Regex _placeholder = new Regex("<<([^<>]+)>>");

		public HostContext() : this(Console.Out)
		{
		}

		public HostContext(TextWriter log)
		{
			Log = log ?? TextWriter.Null;
		}

		public TextWriter Log { get; }

		public IDictionary<string, string> Placeholders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public IWin32Window OwnerWindow { get; set; }

		public FormTools FormTools { get; set; } = new FormTools();

		public bool RunningAsService { get; set; }

		public bool RoutingMode { get; set; }

		/// <summary>
		/// Every message logged with LogUserErrorMessage, in order.
		/// </summary>
		public List<string> UserErrorMessages { get; } = new List<string>();

		public void LogDebugMessage(LogLevel level, string message, params object[] args)
		{
			Write("[" + level + "] " + Format(message, args));
		}

		public void LogException(LogLevel level, Exception exception, bool recursively = true)
		{
			for (var current = exception; current != null; current = recursively ? current.InnerException : null)
			{
				Write("[" + level + "] " + current.GetType().Name + ": " + current.Message);
			}
		}

		public void LogUserErrorMessage(string message, params object[] args)
		{
			var text = Format(message, args);
			lock (UserErrorMessages)
			{
				UserErrorMessages.Add(text);
			}

			Write("[User error] " + text);
		}

		public string ReplacePlaceholders(string text)
		{
			if (text == null)
			{
				return null;
			}

			return _placeholder.Replace(text, match => Placeholders.TryGetValue(match.Groups[1].Value.Trim(), out string value) ? value ?? "" : "");
		}

		private static string Format(string message, object[] args)
		{
			if (args == null || args.Length == 0)
			{
				return message;
			}

			try
			{
				return string.Format(message, args);
			}
			catch (FormatException)
			{
				return message + " " + string.Join(", ", args);
			}
		}

		private void Write(string line)
		{
			lock (Log)
			{
				Log.WriteLine(line);
				Log.Flush();
			}
		}
	}
}
