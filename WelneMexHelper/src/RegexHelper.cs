using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelneMex.Helper
{
    public class RegexHelper
    {
        static readonly Regex _email = new Regex(@"^[A-Za-z0-9._%+'\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$");

        public static bool IsEmail(string text)
        {
            return !string.IsNullOrEmpty(text) && _email.IsMatch(text.Trim());
        }

        /// <summary>
        /// The addresses in every "{tag address, address; ...}" of the text, each once. Text
        /// extraction puts stray spaces into tags, so white space is dropped before the search.
        /// </summary>
        public static List<string> ExtractEmailsInTagV2(string text, string tag)
        {
            var emails = new List<string>();
            string compact = Regex.Replace(text ?? string.Empty, @"\s+", string.Empty);
            foreach (Match match in Regex.Matches(compact, @"\{" + Regex.Escape(tag) + @"([^{}]*)\}"))
            {
                foreach (string part in match.Groups[1].Value.Split(',', ';'))
                {
                    if (IsEmail(part) && !emails.Contains(part))
                    {
                        emails.Add(part);
                    }
                }
            }
            return emails;
        }
    }
}
