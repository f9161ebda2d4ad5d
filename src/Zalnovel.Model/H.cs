using System.Collections.Generic;

namespace Zalnovel.Model
{
    /// <summary>
    /// Names that the handler language fixes.
    /// </summary>
    public static class H
    {
        public static class Registers
        {
            /// <summary>The machine itself.</summary>
            public const string Self = "<Self>";
        }

        private static readonly HashSet<string> FKeywords = new HashSet<string>
        {
            "zone", "stamp", "Verify", "Receive", "Send", "Raise", "Store", "Set", "Invoke",
            "Try", "Except", "SetTo", "Call", "Answer", "On", "Async", "Await"
        };

        /// <summary>
        /// True for the keyword lines of a reaction: zone, stamp and the section names.
        /// </summary>
        public static bool IsKeyword(string key)
        {
            return FKeywords.Contains(key);
        }
    }
}
