/*
 * Checks page-range text against OrganizePDFPages.seletedPagesPattern, taking each capture of the
 * second-to-last group as a range that must read "a-b" with a below b. Empty text counts as valid,
 * and every failure returns the same localized message.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace QuaroTro
{
    // 用于验证：输入的文本是否符合特定的模式
    public class PageSelectedIndiesRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // 按 模拟PDF格式 进行分析
            string str = value as string;
            if (string.IsNullOrEmpty(str))
            {
                return ValidationResult.ValidResult;
            }
            Match m = Regex.Match(str, OrganizePDFPages.seletedPagesPattern);
            if (!m.Success)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            if (m.Groups.Count < 3)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            Group valueGroup = m.Groups[m.Groups.Count - 2];
            if(valueGroup == null)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            foreach (Capture capture  in valueGroup.Captures)
            {
                string page_range = capture.Value;
                if (string.IsNullOrEmpty(page_range))
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }
                // Split must give exactly two parts, so "3", "1-2-3" and "-4" are rejected.
                string[] nums = page_range.Split('-');
                if(nums.Length != 2)
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }
                // A number too large for an int is invalid input, as is a start not strictly below
                // the end, so "5-5" and "8-3" are rejected.
                if(!int.TryParse(nums[0], out int i1) || !int.TryParse(nums[1], out int i2) || i1 >= i2)
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }
            }
            return ValidationResult.ValidResult;
        }
    }
}
