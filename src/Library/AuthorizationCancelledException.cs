/*
 * Exception signalling that the user cancelled authorization, carrying a fixed message.
 */
using System;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    internal class AuthorizationCancelledException : Exception
    {
        public AuthorizationCancelledException() : base("User cancelled authorization")
        {
        }
    }
}
