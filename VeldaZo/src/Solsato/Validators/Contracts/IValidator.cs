/*
 * Validator contract: Check judges a string; Message is settable text.
 */
namespace Solsato.Validators.Contracts
{
    public interface IValidator
    {
        string Message { get; set; }
        bool Check(string value);
    }
}
