/*
 * Pairs a localization token with its string arguments; the default value, whose token is null,
 * means no refusal, and ToString shows the token followed by bracketed arguments.
 */
using System;

namespace Hoard.Pure
{
    /// <summary>
    /// A localization token and its arguments.
    /// </summary>
    public readonly struct Refusal
    {
        public readonly string Token;
        public readonly string[] Args;

        public static readonly Refusal None = default;

        public Refusal(string token, params string[] args)
        {
            Token = token;
            // A null argument array is stored as an empty one, so only the default value can hold
            // null Args.
            Args  = args ?? Array.Empty<string>();
        }

        public bool IsNone => Token == null;

        public override string ToString() =>
            IsNone ? "none" : Args.Length == 0 ? Token : Token + " [" + string.Join(", ", Args) + "]";
    }
}
