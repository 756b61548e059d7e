using System;
using System.Linq;
using System.Text.RegularExpressions;
using CrosshairOverlay.App.Models;

namespace CrosshairOverlay.App.Services
{
    /// <summary>
    /// License key validation service.
    /// 
    /// KEY FORMAT: CROSH-XXXX-XXXX-XXXX-XXXX-X
    ///   - Prefix: CROSH (fixed)
    ///   - Body: 16 characters (4 groups of 4, separated by dashes)
    ///   - Checksum: 1 character at the end
    /// 
    /// CHARSET: Uses a 31-character set that avoids ambiguous characters.
    /// 
    /// VALIDATION: The checksum is computed as: sum(value(char)) mod charsetLen
    /// where charsetLen = 31.
    /// </summary>
    public sealed class LicenseService
    {
        // Valid charset - 31 characters avoiding easily-confused characters
        // Excludes: 0, O, 1, I, L
        // Digits 2-9 (8) + A-Z minus I, L, O (23) = 31
        const string ValidCharset = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        // Key format regex
        const string KeyPattern = @"^CROSH-([A-Z0-9]{4})-([A-Z0-9]{4})-([A-Z0-9]{4})-([A-Z0-9]{4})-([A-Z0-9])$";

        /// <summary>
        /// Validates a license key and returns whether it's valid.
        /// </summary>
        public bool ValidateActivationKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            try
            {
                // Normalize: trim whitespace, convert to uppercase
                var normalized = key.Trim().ToUpperInvariant();

                // Quick length check
                if (normalized.Length != 27) // "CROSH-" (6) + "XXXX-XXXX-XXXX-XXXX" (19) + "-" (1) + "X" (1) = 27
                    return false;

                // Check pattern
                var match = Regex.Match(normalized, KeyPattern);
                if (!match.Success)
                    return false;

                // Extract groups
                if (match.Groups.Count < 6)
                    return false;

                var group1 = match.Groups[1].Value;
                var group2 = match.Groups[2].Value;
                var group3 = match.Groups[3].Value;
                var group4 = match.Groups[4].Value;
                var group5 = match.Groups[5].Value;
                
                // Validate group5 is not empty before indexing
                if (group5.Length == 0)
                    return false;

                var checksum = group5[0];

                // Body is concatenation of groups 1-4
                var body = group1 + group2 + group3 + group4;
                if (body.Length != 16)
                    return false;

                // All body chars must be in charset
                if (!body.All(c => ValidCharset.Contains(c)))
                    return false;

                // Calculate expected checksum by summing charset positions
                var expectedChecksum = CalculateChecksum(body);

                // Checksum must match
                return checksum == expectedChecksum;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Calculates the expected checksum for a given 16-character body.
        /// Uses simple sum mod algorithm.
        /// </summary>
        private static char CalculateChecksum(string body)
        {
            if (body.Length != 16)
                throw new ArgumentException("Body must be exactly 16 characters", nameof(body));

            // Sum all character positions in charset, then mod
            var sum = body.Sum(c => ValidCharset.IndexOf(c));
            var checksumIndex = sum % ValidCharset.Length;

            return ValidCharset[checksumIndex];
        }

        /// <summary>
        /// Checks if a settings object has a valid activation state.
        /// </summary>
        public bool IsActivated(CrosshairSettings settings)
        {
            if (settings == null || !settings.IsActivated)
                return false;

            if (string.IsNullOrWhiteSpace(settings.ActivationKey))
                return false;

            return ValidateActivationKey(settings.ActivationKey);
        }
    }
}
