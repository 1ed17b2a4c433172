/*
 * Accepts any value that has a non-whitespace character. Null, empty or whitespace-only input
 * fails, and Message gives the error text.
 */
using System;
using Solsato.Validators.Contracts;

namespace Solsato.Validators.Implementations
{
    public class RequiredValidator : IValidator
    {
        public bool Check(string value)
        {
            return !String.IsNullOrWhiteSpace(value);
        }

        public string Message { get; set; } = "This field is required";
    }
}
