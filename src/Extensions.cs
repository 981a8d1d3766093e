/*
 * Extension helpers for culture-invariant formatting and case-insensitive string comparison, null
 * tests that forward to Check, and calls that skip a null delegate or event handler instead of
 * throwing. Raise runs the handlers on the calling thread and lets their exceptions reach the
 * caller. RaiseAsync queues them on the thread pool and returns at once, so the caller never sees
 * what they throw.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Calmezo.Connector
{
    public static class Extensions
    {
        public static string ToInvariantFormat(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string RemoveTrailingChars(this string text, params char[] chars)
        {
            return text.TrimEnd(chars);
        }

        public static bool InvariantlyEquals(this string text, string other)
        {
            // Case is ignored by invariant-culture rules, so "FILE" equals "file" whatever the
            // machine's culture; either side may be null, and two nulls are equal.
            return string.Equals(text, other, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool InvariantlyStartsWith(this string text, string prefix)
        {
            // Unlike InvariantlyEquals, this is an instance call on text, so a null text throws.
            return text.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsNull<T>(this T value)
        {
            return Check.IsNull(value);
        }

        public static bool IsNotNull<T>(this T value)
        {
            return Check.IsNotNull(value);
        }

        public static void ForNotNull<T>(this T value, Action<T> action)
        {
            if (Check.IsNotNull(value))
                action(value);
        }

        public static void NCall(this Action action)
        {
            if (Check.IsNotNull(action))
                action();
        }

        public static void Raise(this EventHandler handler, object sender, EventArgs args)
        {
            if (Check.IsNotNull(handler))
                handler(sender, args);
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (Check.IsNotNull(handler))
                handler(sender, args);
        }

        public static void RaiseAsync(this EventHandler handler, object sender, EventArgs args)
        {
            // The handler and arguments are captured for the thread-pool task; an exception from a
            // handler faults that task, which nothing here observes.
            if (Check.IsNotNull(handler))
                Task.Run(() => handler(sender, args));
        }

        public static bool IsNotEnded(this Task task)
        {
            // IsCompleted is also true for a faulted or cancelled task, so those count as ended
            // too.
            return !task.IsCompleted;
        }
    }
}
