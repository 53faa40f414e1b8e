using System;
using System.Text;

namespace BansheeGz.BGDatabase
{
    /// <summary>Database error; each $ in the message is replaced in turn by the next argument</summary>
    public class BGException : Exception
    {
        /// <param name="message">message with $ placeholders</param>
        /// <param name="args">values for the placeholders, in order</param>
        public BGException(string message, params object[] args) : base(Format(message, args))
        {
        }

        private static string Format(string message, object[] args)
        {
            var builder = new StringBuilder();
            var argIndex = 0;
            foreach (var c in message)
            {
                if (c == '$' && argIndex < args.Length) builder.Append(args[argIndex++]);
                else builder.Append(c);
            }

            return builder.ToString();
        }
    }
}
