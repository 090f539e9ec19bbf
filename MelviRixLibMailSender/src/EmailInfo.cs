using System.Text.RegularExpressions;

namespace MelviRix.LibMailSender
{
    public class EmailInfo
    {
        private static readonly Regex address = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        /// <summary>
        /// True when email is one address (name@domain.tld); an empty or blank text passes only
        /// when allowEmpty.
        /// </summary>
        public static bool IsEmail(string email, bool allowEmpty)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return allowEmpty;
            }
            return address.IsMatch(email.Trim());
        }
    }
}
