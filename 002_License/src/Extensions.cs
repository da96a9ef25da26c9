/*
 * Adds a string extension that checks email format with a regular expression.
 */
using System.Text.RegularExpressions;

namespace License
{
    public static class Extensions
    {
        public static bool IstEmail(this string email)
        {
            // The whole string must match, ending in 2 to 12 letters; null throws.
            return Regex.IsMatch(email, @"^([0-9a-zA-Z]([-\.\w]*[0-9a-zA-Z])?@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,12})$");
        }
    }
}
