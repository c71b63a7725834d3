/*
 * Parses, compares and prints versions under the SemVer 2.0 grammar and precedence rules. TryParse
 * splits off build metadata at the '+', then the pre-release part at the first '-', and then
 * checks the three core numbers. The pieces are kept as the original substrings, so ToString
 * rebuilds the input exactly. Numbers are compared as digit strings, so values of any length are
 * ordered without overflow. CompareTo, Equals and GetHashCode all ignore build metadata, so they
 * agree with one another.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
    {
        /// <summary>
        /// Empty for a stable version and never null, since Array.Empty is used when there is no
        /// pre-release part.
        /// </summary>
        private readonly string[] _preReleaseIdentifiers;

        private SemanticVersion(
            string major,
            string minor,
            string patch,
            string[] preReleaseIdentifiers,
            string buildMetadata)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            _preReleaseIdentifiers = preReleaseIdentifiers;
            BuildMetadata = buildMetadata;
        }

        public string Major { get; }
        public string Minor { get; }
        public string Patch { get; }
        public string PreRelease { get { return string.Join(".", _preReleaseIdentifiers); } }
        public string BuildMetadata { get; }
        public bool IsStable { get { return _preReleaseIdentifiers.Length == 0; } }

        /// <summary>
        /// Input longer than MaxSemanticVersionLength (4096) characters is rejected before any
        /// splitting.
        /// </summary>
        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = null;
            if (string.IsNullOrEmpty(value) ||
                value.Length > UpdaterConstants.MaxSemanticVersionLength)
                return false;

            // A second '+' is rejected. Splitting on '+' before '-' stops hyphens in build
            // metadata from being read as a pre-release, so "1.0.0+build-5" has no pre-release.
            int buildSeparator = value.IndexOf('+');
            if (buildSeparator >= 0 && value.IndexOf('+', buildSeparator + 1) >= 0)
                return false;
            string versionWithoutBuild = buildSeparator >= 0
                ? value.Substring(0, buildSeparator)
                : value;
            string buildMetadata = buildSeparator >= 0
                ? value.Substring(buildSeparator + 1)
                : string.Empty;

            string[] buildIdentifiers;
            if (buildSeparator >= 0 &&
                !TryValidateIdentifiers(
                    buildMetadata,
                    false,
                    out buildIdentifiers))
                return false;

            // Only the first hyphen separates; later ones belong to identifiers, so "1.0.0-rc-1"
            // has the pre-release "rc-1".
            int preSeparator = versionWithoutBuild.IndexOf('-');
            string core = preSeparator >= 0
                ? versionWithoutBuild.Substring(0, preSeparator)
                : versionWithoutBuild;
            string preRelease = preSeparator >= 0
                ? versionWithoutBuild.Substring(preSeparator + 1)
                : string.Empty;

            string[] preReleaseIdentifiers = Array.Empty<string>();
            if (preSeparator >= 0 &&
                !TryValidateIdentifiers(
                    preRelease,
                    true,
                    out preReleaseIdentifiers))
                return false;

            string[] coreParts = core.Split('.');
            if (coreParts.Length != 3 ||
                !IsValidCoreNumber(coreParts[0]) ||
                !IsValidCoreNumber(coreParts[1]) ||
                !IsValidCoreNumber(coreParts[2]))
                return false;

            version = new SemanticVersion(
                coreParts[0],
                coreParts[1],
                coreParts[2],
                preReleaseIdentifiers,
                buildMetadata);
            return true;
        }

        /// <summary>
        /// A null other sorts lower. Core numbers decide first. With equal cores, a stable version
        /// ranks above any pre-release, so "1.0.0-rc.1" &lt; "1.0.0".
        /// </summary>
        public int CompareTo(SemanticVersion other)
        {
            if (other == null)
                return 1;

            int result = CompareNumericIdentifiers(Major, other.Major);
            if (result != 0)
                return result;
            result = CompareNumericIdentifiers(Minor, other.Minor);
            if (result != 0)
                return result;
            result = CompareNumericIdentifiers(Patch, other.Patch);
            if (result != 0)
                return result;

            if (IsStable || other.IsStable)
                return IsStable == other.IsStable ? 0 : IsStable ? 1 : -1;

            // Identifiers are compared in pairs. If all shared ones are equal, the longer list
            // ranks higher, so "1.0.0-alpha" < "1.0.0-alpha.1".
            int count = Math.Min(
                _preReleaseIdentifiers.Length,
                other._preReleaseIdentifiers.Length);
            for (int i = 0; i < count; i++)
            {
                result = ComparePreReleaseIdentifiers(
                    _preReleaseIdentifiers[i],
                    other._preReleaseIdentifiers[i]);
                if (result != 0)
                    return result;
            }

            return _preReleaseIdentifiers.Length.CompareTo(other._preReleaseIdentifiers.Length);
        }

        public bool Equals(SemanticVersion other)
        {
            return other != null && CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SemanticVersion);
        }

        /// <summary>
        /// Equal versions have identical core and pre-release strings, because numeric parts have
        /// no leading zeros, so hashing those strings agrees with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(Major);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(Minor);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(Patch);
                foreach (string part in _preReleaseIdentifiers)
                    hash = hash * 31 + StringComparer.Ordinal.GetHashCode(part);
                return hash;
            }
        }

        public override string ToString()
        {
            string result = Major + "." + Minor + "." + Patch;
            if (!IsStable)
                result += "-" + PreRelease;
            if (!string.IsNullOrEmpty(BuildMetadata))
                result += "+" + BuildMetadata;
            return result;
        }

        public static bool operator <(SemanticVersion left, SemanticVersion right)
        {
            return Compare(left, right) < 0;
        }

        public static bool operator >(SemanticVersion left, SemanticVersion right)
        {
            return Compare(left, right) > 0;
        }

        public static bool operator <=(SemanticVersion left, SemanticVersion right)
        {
            return Compare(left, right) <= 0;
        }

        public static bool operator >=(SemanticVersion left, SemanticVersion right)
        {
            return Compare(left, right) >= 0;
        }

        /// <summary>
        /// Backs the operators: two nulls are equal, a null left side sorts below any version, and
        /// CompareTo handles a null right side.
        /// </summary>
        private static int Compare(SemanticVersion left, SemanticVersion right)
        {
            if (object.ReferenceEquals(left, right))
                return 0;
            if (left == null)
                return -1;
            return left.CompareTo(right);
        }

        /// <summary>
        /// Splits on '.' and requires each identifier to be non-empty and made of ASCII letters,
        /// digits or hyphens, so "", "a..b" and a trailing dot fail. The leading-zero rule applies
        /// only to all-digit pre-release identifiers: "01" fails and "0a" passes, while build
        /// metadata allows "001".
        /// </summary>
        private static bool TryValidateIdentifiers(
            string value,
            bool rejectLeadingZeroInNumericIdentifier,
            out string[] identifiers)
        {
            identifiers = Array.Empty<string>();
            if (string.IsNullOrEmpty(value))
                return false;

            identifiers = value.Split('.');
            foreach (string identifier in identifiers)
            {
                if (identifier.Length == 0)
                    return false;
                bool numeric = true;
                foreach (char ch in identifier)
                {
                    bool isDigit = ch >= '0' && ch <= '9';
                    bool isLetter = (ch >= 'A' && ch <= 'Z') ||
                                    (ch >= 'a' && ch <= 'z');
                    if (!isDigit && !isLetter && ch != '-')
                        return false;
                    if (!isDigit)
                        numeric = false;
                }

                if (rejectLeadingZeroInNumericIdentifier &&
                    numeric &&
                    identifier.Length > 1 &&
                    identifier[0] == '0')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Allows "0" but not "00" or "01", and counts only ASCII digits.
        /// </summary>
        private static bool IsValidCoreNumber(string value)
        {
            if (string.IsNullOrEmpty(value) ||
                (value.Length > 1 && value[0] == '0'))
                return false;

            foreach (char ch in value)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Two numeric identifiers compare by value, a numeric one sorts below an alphanumeric one,
        /// and two alphanumeric ones compare ordinally, so "alpha.1" &lt; "alpha.beta" and "Beta"
        /// &lt; "alpha".
        /// </summary>
        private static int ComparePreReleaseIdentifiers(string left, string right)
        {
            bool leftNumeric = IsNumeric(left);
            bool rightNumeric = IsNumeric(right);
            if (leftNumeric && rightNumeric)
                return CompareNumericIdentifiers(left, right);
            if (leftNumeric != rightNumeric)
                return leftNumeric ? -1 : 1;
            return string.CompareOrdinal(left, right);
        }

        private static bool IsNumeric(string value)
        {
            foreach (char ch in value)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
            return value.Length > 0;
        }

        /// <summary>
        /// Valid only for digit strings without leading zeros. For those, a longer string is the
        /// larger number, so "10" &gt; "9" by length, and strings of equal length compare
        /// ordinally.
        /// </summary>
        private static int CompareNumericIdentifiers(string left, string right)
        {
            int lengthComparison = left.Length.CompareTo(right.Length);
            if (lengthComparison != 0)
                return lengthComparison;
            return string.CompareOrdinal(left, right);
        }
    }
}
