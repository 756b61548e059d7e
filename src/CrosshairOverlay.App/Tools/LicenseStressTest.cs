/*
 * Console self-check for LicenseService.ValidateActivationKey. RunAllTests collects (name, passed,
 * message) tuples from fixed bad inputs, random valid keys, a key with a deliberately wrong
 * checksum, whitespace and case variants, and a timing loop, then prints a coloured PASS or FAIL
 * line for each along with a total. The two generators reimplement the service's checksum: the sum
 * of each body character's index in the 31-character charset, taken mod 31. If either the charset
 * or the algorithm changes in only one place, the generated valid keys start failing. All output
 * goes to Console.Out, which StressTestRunner redirects into its window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CrosshairOverlay.App.Services;

namespace CrosshairOverlay.App.Tools
{
    /// <summary>
    /// Quick stress test utility for license validation.
    /// Run this to verify the license service works correctly.
    /// </summary>
    public static class LicenseStressTest
    {
        public static void RunAllTests()
        {
            var service = new LicenseService();
            var results = new List<(string Test, bool Passed, string Message)>();
            
            Console.WriteLine("=== License Validation Stress Tests ===\n");
            
            // Test 1: Invalid inputs
            results.Add(("Null string", !service.ValidateActivationKey(null), "Should reject null"));
            // For cases that are expected to be rejected, the result is negated, so Passed being
            // true means the service refused the key.
            results.Add(("Empty string", !service.ValidateActivationKey(""), "Should reject empty"));
            results.Add(("Whitespace", !service.ValidateActivationKey("   "), "Should reject whitespace"));
            
            // Test 2: Wrong format
            results.Add(("Too short", !service.ValidateActivationKey("CROSH-1234"), "Should reject short key"));
            // The service checks for exactly 27 characters before running the regex, so any
            // over-long key stops at that check.
            results.Add(("Too long", !service.ValidateActivationKey("CROSH-XXXX-XXXX-XXXX-XXXX-XXXX-EXTRA"), "Should reject long key"));
            results.Add(("Missing prefix", !service.ValidateActivationKey("XXXX-XXXX-XXXX-XXXX-X"), "Should reject missing CROSH prefix"));
            results.Add(("Wrong prefix", !service.ValidateActivationKey("TEST-XXXX-XXXX-XXXX-XXXX-X"), "Should reject wrong prefix"));
            results.Add(("Missing dashes", !service.ValidateActivationKey("CROSHXXXXXXXXXXXXXXX"), "Should reject missing dashes"));
            results.Add(("Extra dashes", !service.ValidateActivationKey("CROSH-XXXX-XXXX-XXXX-XXXX-X-EXTRA"), "Should reject extra dashes"));
            
            // Test 3: Invalid charset
            results.Add(("Lowercase", !service.ValidateActivationKey("crosh-xxxx-xxxx-xxxx-xxxx-x"), "Should reject lowercase"));
            // These bodies match the regex, which allows any A-Z or 0-9 character, so only the
            // charset check can reject them.
            results.Add(("Ambiguous 0", !service.ValidateActivationKey("CROSH-0000-XXXX-XXXX-XXXX-X"), "Should reject ambiguous 0"));
            results.Add(("Ambiguous O", !service.ValidateActivationKey("CROSH-OOOO-XXXX-XXXX-XXXX-X"), "Should reject ambiguous O"));
            results.Add(("Ambiguous 1", !service.ValidateActivationKey("CROSH-1111-XXXX-XXXX-XXXX-X"), "Should reject ambiguous 1"));
            results.Add(("Ambiguous I", !service.ValidateActivationKey("CROSH-IIII-XXXX-XXXX-XXXX-X"), "Should reject ambiguous I"));
            results.Add(("Ambiguous L", !service.ValidateActivationKey("CROSH-LLLL-XXXX-XXXX-XXXX-X"), "Should reject ambiguous L"));
            results.Add(("Special chars", !service.ValidateActivationKey("CROSH-@#$%-XXXX-XXXX-XXXX-X"), "Should reject special characters"));
            
            // Test 4: Wrong checksum (generate a valid-looking key with wrong checksum)
            var wrongChecksumKey = GenerateKeyWithWrongChecksum();
            // The generated key is included in the message so a failure can be reproduced by hand.
            results.Add(("Wrong checksum", !service.ValidateActivationKey(wrongChecksumKey), "Should reject wrong checksum: " + wrongChecksumKey));
            
            // Test 5: Valid keys (generate some that should pass)
            for (int i = 0; i < 10; i++)
            {
                // A fresh random body is generated on every pass, so each run exercises different
                // keys.
                var validKey = GenerateValidKey();
                results.Add(($"Valid key {i + 1}", service.ValidateActivationKey(validKey), "Should accept: " + validKey));
            }
            
            // Test 6: Performance test
            var startTime = DateTime.Now;
            // Times 10,000 calls on one fixed key. The test passes if the total is under one
            // second, whatever the key's validity.
            for (int i = 0; i < 10000; i++)
            {
                service.ValidateActivationKey("CROSH-ABCD-EFGH-JKLM-NPQR-S");
            }
            var elapsed = DateTime.Now - startTime;
            // Milliseconds divided by 10,000 and multiplied by 1,000 gives microseconds per call.
            // For example, 250 ms in total reports 25 μs per validation.
            results.Add(("Performance", elapsed.TotalMilliseconds < 1000, $"10,000 validations in {elapsed.TotalMilliseconds:F2}ms ({(elapsed.TotalMilliseconds / 10000 * 1000):F4}μs per validation)"));
            
            // Test 7: Trailing/leading whitespace handling
            var validKeyWithSpaces = GenerateValidKey();
            // One valid key is reused with padding. The service trims the input before any length
            // or pattern check, so all three variants are expected to be accepted.
            results.Add(("Leading whitespace", service.ValidateActivationKey("  " + validKeyWithSpaces), "Should trim and validate"));
            results.Add(("Trailing whitespace", service.ValidateActivationKey(validKeyWithSpaces + "  "), "Should trim and validate"));
            results.Add(("Both whitespace", service.ValidateActivationKey("  " + validKeyWithSpaces + "  "), "Should trim and validate"));
            
            // Test 8: Case sensitivity (should be case-insensitive after trim/uppercase)
            var lowerKey = validKeyWithSpaces.ToLowerInvariant();
            // The service upper-cases the input, so a lower-cased valid key is expected to pass.
            results.Add(("Lowercase conversion", service.ValidateActivationKey(lowerKey), "Should normalize to uppercase"));
            
            // Test 9: Very long string (should not hang)
            var veryLongString = new string('A', 10000);
            // A 10,000-character string fails the 27-character length check before reaching the
            // regex.
            results.Add(("Very long string", !service.ValidateActivationKey(veryLongString), "Should reject very long strings quickly"));
            
            // Print results
            var passed = 0;
            var failed = 0;
            foreach (var (test, passedTest, message) in results)
            {
                var status = passedTest ? "✓ PASS" : "✗ FAIL";
                // The colour is reset after each status line so that the message line and later
                // output are not tinted.
                Console.ForegroundColor = passedTest ? ConsoleColor.Green : ConsoleColor.Red;
                Console.WriteLine($"{status}: {test}");
                Console.ResetColor();
                if (!string.IsNullOrEmpty(message))
                {
                    Console.WriteLine($"    {message}");
                }
                if (passedTest) passed++; else failed++;
            }
            
            Console.WriteLine($"\n=== Results: {passed} passed, {failed} failed ===\n");
        }
        
        /// <summary>
        /// Builds a well-formed key whose final character uses index (sum + 1) mod 31 instead of
        /// sum mod 31. Since 31 &gt; 1, this always differs from the correct checksum. For example,
        /// a sum of 100 gives a correct index of 7 ('9') but writes index 8 ('A').
        /// </summary>
        private static string GenerateKeyWithWrongChecksum()
        {
            // Generate a valid-looking key format but with wrong checksum
            string charset = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
            var random = new Random();
            var body = new string(Enumerable
                .Range(0, 16)
                .Select(_ => charset[random.Next(charset.Length)])
                .ToArray());
            
            // Calculate correct checksum
            var sum = body.Sum(c => charset.IndexOf(c));
            var correctChecksum = charset[sum % charset.Length];
            
            // Use a wrong checksum (one position off)
            var wrongIndex = (sum + 1) % charset.Length;
            var wrongChecksum = charset[wrongIndex];
            
            // Splits the 16-character body into four dash-separated groups of four, matching the
            // service's regex.
            return $"CROSH-{body.Substring(0, 4)}-{body.Substring(4, 4)}-{body.Substring(8, 4)}-{body.Substring(12, 4)}-{wrongChecksum}";
        }
        
        /// <summary>
        /// Produces a key that the service should accept by applying the same checksum. The body
        /// sum ranges from 0 to 480 (16 characters, indexes 0 to 30), and the index taken mod 31
        /// selects the final character.
        /// </summary>
        private static string GenerateValidKey()
        {
            // Same checksum algorithm as LicenseService
            string charset = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
            var random = new Random();
            
            var body = new string(Enumerable
                .Range(0, 16)
                .Select(_ => charset[random.Next(charset.Length)])
                .ToArray());
            
            var sum = body.Sum(c => charset.IndexOf(c));
            var checksum = charset[sum % charset.Length];
            
            return $"CROSH-{body.Substring(0, 4)}-{body.Substring(4, 4)}-{body.Substring(8, 4)}-{body.Substring(12, 4)}-{checksum}";
        }
    }
}
