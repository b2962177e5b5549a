/*
 * Fills SMS templates. Simple mode replaces each #key# with its value. Complex mode renders the
 * first @...@ section once per row and puts the rows in place of that section.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Quanobex.Shared.Application.Services;

public static class SmsTemplateParser
{
    // پارس کردن پیام‌های ساده (جایگزینی پارامترها)
    public static string ParseSimpleMessage(string template, Dictionary<string, string> parameters)
    {
        if (string.IsNullOrWhiteSpace(template) || parameters == null)
        {
            return template;
        }

        string parsed = template;
        foreach (var param in parameters)
        {
            parsed = parsed.Replace($"#{param.Key}#", param.Value);
        }

        return parsed;
    }

    // پارس کردن پیام‌های مرکب (تکرار شونده)
    public static string ParseComplexMessage(string template, IEnumerable<Dictionary<string, string>> listData)
    {
        if (string.IsNullOrWhiteSpace(template) || listData == null || !listData.Any())
        {
            return template;
        }

        // The lazy match stops at the nearest closing @, and Singleline lets the section span
        // several lines; only the first section found is expanded.
        var match = Regex.Match(template, @"@(.*?)@", RegexOptions.Singleline);
        if (!match.Success)
        {
            return template;
        }

        string sectionTemplate = match.Groups[1].Value;
        StringBuilder sb = new StringBuilder();

        int rowIndex = 1;
        foreach (var rowData in listData)
        {
            string rowContent = sectionTemplate;

            // جایگزینی شماره ردیف
            rowContent = rowContent.Replace("#row#", rowIndex.ToString());

            // جایگزینی سایر پارامترهای هر سطر
            foreach (var param in rowData)
            {
                rowContent = rowContent.Replace($"#{param.Key}#", param.Value);
            }

            sb.AppendLine(rowContent);
            rowIndex++;
        }

        // TrimEnd removes the last line break that AppendLine adds. Example: section #row#-#n#
        // with rows n=A and n=B gives 1-A and 2-B on two lines, replacing the @ markers as well.
        return template.Replace(match.Value, sb.ToString().TrimEnd());
    }
}
