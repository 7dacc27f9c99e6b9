/*
 * Turns an ApiCommunicationException into log entries and into a readable message for users. Log
 * writes one summary entry with the message, status code and error information, then one entry per
 * listed error at the same severity. FormatUserErrorMessage builds a multi-line string from the
 * error information, the listed errors and the message of every nested inner exception.
 */
using System.Text;
using MYOB.AccountRight.SDK;
using PriraTor.Connectors.Sdk.Core;
using System.Linq;

namespace PriraTor.Connectors.MyobAccountRight.Library.Extensions
{
    internal static class ApiCommunicationExceptionExtensions
    {
        public static void Log(this ApiCommunicationException ex, ILogger logger, LogLevel severity = LogLevel.Error)
        {
            logger.LogDebugMessage(severity,
                $"{ex.Message}. StatusCode={ex.StatusCode} ErrorInformation='{ex.ErrorInformation}'");

            var errors = ex.Errors;

            // Without an error list, only the summary entry is written.
            if (errors == null)
                return;

            errors.ToList().ForEach(error =>
            {
                logger.LogDebugMessage(severity,
                    $"-> Error Name='{error.Name}' Message='{error.Message}' AdditionalDetails='{error.AdditionalDetails}' ErrorCode={error.ErrorCode}");
            });
        }

        public static string FormatUserErrorMessage(this ApiCommunicationException ex)
        {
            var msg = new StringBuilder();
            
            if( !string.IsNullOrEmpty(ex.ErrorInformation))
            {
                msg.Append(ex.ErrorInformation);
            }

            if (ex.Errors != null && ex.Errors.Count > 0)
            {
                // A newline is added only when error information comes first, so the text never
                // starts with a blank line.
                if (msg.Length > 0)
                {
                    msg.Append('\n');
                }

                msg.Append("Errors:");

                foreach (var error in ex.Errors)
                {
                    msg.Append($"\n-> {error.AdditionalDetails}: {error.Message} (ErrorCode = {error.ErrorCode})");
                }
            }

            // Walks the whole InnerException chain and adds one line per level, so the result is
            // empty only when there is no information, no listed error and no inner exception.
            for (var inner_exception = ex.InnerException; inner_exception != null; inner_exception = inner_exception.InnerException)
            {
                msg.Append("\nError = " + inner_exception.Message + ")");
            }

            return msg.ToString();
        }
    }
}
