/*
 * Converts manifest sequence numbers between text and ulong, accepting only canonical positive
 * decimals.
 */
using System.Globalization;

namespace FenneDex.AvatarRecoveryUpdater
{
    internal static class ManifestSequenceUtility
    {
        /// <summary>
        /// Rejects empty input, leading zeros ("007"), signs, non-ASCII digits, values above
        /// ulong.MaxValue, and zero: "0" passes the text checks but fails sequence != 0.
        /// </summary>
        internal static bool TryParse(string value, out ulong sequence)
        {
            sequence = 0;
            if (string.IsNullOrEmpty(value) || (value.Length > 1 && value[0] == '0'))
                return false;

            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9')
                    return false;
            }

            return ulong.TryParse(
                       value,
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out sequence) &&
                   sequence != 0;
        }

        internal static string ToText(ulong sequence)
        {
            return sequence.ToString(CultureInfo.InvariantCulture);
        }
    }
}
