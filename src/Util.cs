/*
 * Extension helpers for dialog lookup that falls back to the key, string formatting that does not
 * throw, and generic clamping.
 */
using System;
using Celeste;
using Celeste.Mod;

namespace RotationCollab
{
   public static class Util
    {
        public static string DialogOrKey(this string key, Language lang = null)
        {
            // Returns the cleaned dialog text, or the key itself when no entry exists.
            return key.DialogCleanOrNull(lang) ?? key;
        }

        public static string DialogRawOrKey(this string key, Language lang = null)
        {
            return Dialog.Has(key, lang) ? Dialog.Get(key, lang) : key;
        }

        /// <summary>
        /// On a FormatException it logs the format string and arguments, then returns the format
        /// unchanged.
        /// </summary>
        public static string FormatWith(this string format, params object[] args) {
            try {
                return string.Format(format, args);

            } catch (FormatException) {
                Logger.Log(LogLevel.Error, $"{nameof(RotationCollab)}.{nameof(Util)}.{nameof(FormatWith)}", $"Formatting string {format} failed with args: {string.Join(", ", args)}");
                return format;
            }
        }
        /// <summary>
        /// Compares through IComparable; for example 15.Clamp(0, 10) gives 10 and -3.Clamp(0, 10)
        /// gives 0.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T> {
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }
    }
}
