using Xamarin.Forms;

namespace Solsato.Validators.Contracts
{
    /// <summary>
    /// Shows or removes a view's validation message.
    /// </summary>
    public interface IErrorStyle
    {
        void ShowError(View view, string message);
        void RemoveError(View view);
    }
}
