/*
 * Two WPF validation rules for page-number text inputs, both failing with the same localized
 * message. PageSpotsRule matches the text against PDFSplit.spopts_pattern and requires every
 * capture of its first group to be an int strictly greater than the one before it, starting above
 * zero. PageCountRule accepts any positive int.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace QuaroTro {

    public class PageSpotsRule : ValidationRule {
        /// <summary>
        /// Example: captures "3", "7", "12" pass. Captures "5", "5" fail because they are not
        /// strictly increasing. A first capture of "0" fails because lastvalue starts at 0.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            string? s = value as string;
            if (string.IsNullOrEmpty(s)) {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            Match match = Regex.Match(s, PDFSplit.spopts_pattern);
            if (!match.Success) {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            // Groups always includes group 0, the whole match, so a count below 2 means the
            // pattern supplied no capture group.
            if (match.Groups.Count < 2) {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            Group? g = match.Groups[1];
            if (g != null) {
                int lastvalue = 0;
                // When group 1 repeats within the pattern, Captures holds every repetition in
                // order of appearance, not only the last one.
                foreach (Capture capture in g.Captures) {
                    string? field = capture.Value;
                    if (string.IsNullOrEmpty(field)) {
                        return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                    }
                    // A captured field too large for an int is invalid input too.
                    if (!int.TryParse(field, out int current) || current <= lastvalue) {
                        return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                    }
                    lastvalue = current;
                }
                return ValidationResult.ValidResult;
            } else {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
        }
    }

    public class PageCountRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            string? s = value as string;
            if (string.IsNullOrEmpty(s)) {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            try {
                // Parse throws on non-numeric text or on values outside the int range, and the
                // catch turns that into invalid input. Negative numbers parse but fail the
                // positive check.
                int i=int.Parse(s);
                if (i <= 0) {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                } else {
                    return ValidationResult.ValidResult;
                }
            }catch (Exception) {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
        }
    }
}
