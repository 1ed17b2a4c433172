/*
 * Shows and hides validation messages as a red Label placed directly after the view inside its
 * parent StackLayout. The label's StyleId holds the view's Id, which is how both methods find it
 * again. A view whose parent is not a StackLayout is left untouched.
 */
using System;
using Solsato.Validators.Contracts;
using Xamarin.Forms;

namespace Solsato.Validators.Implementations
{
    public class BasicErrorStyle : IErrorStyle
    {
        public void ShowError(View view, string message)
        {
            if (view.Parent is StackLayout stackLayout) {
                var idx = stackLayout.Children.IndexOf(view);
                // An existing label is reused only when the next sibling carries this view's Id.
                // Repeated errors therefore update one label instead of stacking new ones.
                if (idx + 1 < stackLayout.Children.Count) { 
                    var nextView = stackLayout.Children[idx + 1];
                    var viewId = view.Id.ToString();
                    if(nextView.StyleId == viewId)
                    {
                        (nextView as Label).Text = message;
                        (nextView as Label).IsVisible = true;
                        return;
                    }
                }
                var label = new Label { Text = message, FontSize = 12, StyleId = view.Id.ToString() };
                label.TextColor = Color.Red;
                // Inserting at idx + 1 keeps the label right after its view, which is where both
                // lookups search.
                stackLayout.Children.Insert(idx + 1, label);
            }
        }

        public void RemoveError(View view)
        {
            if (view.Parent is StackLayout stackLayout)
            {
                var idx = stackLayout.Children.IndexOf(view);
                if (idx + 1 < stackLayout.Children.Count)
                {
                    var nextView = stackLayout.Children[idx + 1];
                    var viewId = view.Id.ToString();
                    if (nextView.StyleId == viewId)
                    {
                        // The label is hidden rather than removed, so a later ShowError can reuse
                        // it.
                        nextView.IsVisible = false;
                    }
                }
            }
        }
    }
}
