/*
 * Checks a string against the Format regular expression and treats null or empty input as invalid.
 */
using System.Text.RegularExpressions;
using Solsato.Validators.Contracts;

namespace Solsato.Validators.Implementations
{
    public class FormatValidator : IValidator
    {
        public string Format { get; set; }
        public bool Check(string value)
        {

            if (!string.IsNullOrEmpty(value))
            {
                Regex regexp = new Regex(Format);
                // IsMatch succeeds if the pattern occurs anywhere in the value, unless Format is
                // anchored with ^ and $.
                return regexp.IsMatch(value);
            }

            return false;
        }

        public string Message { get; set; } = "Invalid format";
    }
}
