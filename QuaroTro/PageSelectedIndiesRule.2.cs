/*
 * Validates page-range text for a binding. Empty input passes; otherwise the text must match
 * OrganizePDFPages.seletedPagesPattern, and each capture of its second-to-last group must be one
 * strictly ascending range of two integers.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace QuaroTro
{
    public class PageSelectedIndiesRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string text = value as string;

            if (string.IsNullOrEmpty(text))
            {
                // An empty box is accepted, so clearing it raises no error.
                return ValidationResult.ValidResult;
            }

            // The localized Common_InvalidInput text is the message for every failure.
            Match match = Regex.Match(text, OrganizePDFPages.seletedPagesPattern);

            if (!match.Success)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }

            // At least three groups are needed: group 0 plus the two that this check relies on.
            if (match.Groups.Count < 3)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }

            Group g = match.Groups[match.Groups.Count - 2];
            if (g != null)
            {
                foreach (Capture c in g.Captures)
                {
                    string s = c.Value;
                    if (string.IsNullOrEmpty(s))
                    {
                        return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                    }

                    // Exactly one dash is allowed, so "2-5-7" and a bare "5" are rejected.
                    string[] ts = s.Split('-');
                    if (ts.Length != 2)
                    {
                        return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                    }

                    // Ranges must strictly ascend: "2-5" passes, "5-5" and "6-2" fail, and so does a
                    // number too large for an int.
                    if (!int.TryParse(ts[0], out int s1) || !int.TryParse(ts[1], out int s2) || s1 >= s2)
                    {
                        return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                    }
                }

                return ValidationResult.ValidResult;
            }
            return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
        }

    }
}
