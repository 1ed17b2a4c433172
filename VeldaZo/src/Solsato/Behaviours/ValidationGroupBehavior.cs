/*
 * Gathers ValidationBehavior instances and combines their results into one two-way bindable
 * IsValid flag for a whole form. Items join through Add and leave through Remove. IsValid changes
 * only when Update is called, and an empty group counts as valid.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Solsato.Behaviours
{
    public class ValidationGroupBehavior : Behavior<View>
    {
        private IList<ValidationBehavior> _validationBehaviors;

        public static readonly BindableProperty IsValidProperty = BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(ValidationGroupBehavior), false, BindingMode.TwoWay);

        public ValidationGroupBehavior()
        {
            _validationBehaviors = new List<ValidationBehavior>();
        }

        public void Add(ValidationBehavior validationBehavior)
        {
            _validationBehaviors.Add(validationBehavior);
        }

        public void Remove(ValidationBehavior validationBehavior)
        {
            _validationBehaviors.Remove(validationBehavior);
        }

        public void Update()
        {
            var isValid = true;
            foreach (var item in _validationBehaviors)
            {
                // The && short-circuits, so after the first failure the later items' Validate
                // calls are skipped.
                isValid = isValid && item.Validate();
            }

            IsValid = isValid;
        }

        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

    }
}
