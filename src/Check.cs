/*
 * Null tests by reference, so they suit any T: an overloaded == on T is bypassed, and an empty
 * Nullable value boxes to null and counts as null.
 */
using System;

namespace Calmezo.Connector
{
    public static class Check
    {
        public static bool IsNull<T>(T value)
        {
            return ReferenceEquals(value, null);
        }

        public static bool IsNotNull<T>(T value)
        {
            return !IsNull(value);
        }

        public static void ThrowIfArgIsNull<T>(T value, string paramName)
        {
            if (IsNull(value))
                throw new ArgumentNullException(paramName);
        }
    }
}
