using System.Collections.Generic;
using System.ComponentModel;
using Solsato.Validators.Contracts;
using Solsato.Validators.Implementations;
using Xamarin.Forms;

namespace Solsato.Behaviours
{
    /// <summary>
    /// Checks one property of its view against its validators, shows the first failing message
    /// through ErrorStyle, and has its group update when that property changes.
    /// </summary>
    public class ValidationBehavior : Behavior<View>
    {
        private View _view;

        public ValidationGroupBehavior Group { get; set; }
        public string PropertyName { get; set; }
        public IErrorStyle ErrorStyle { get; set; } = new BasicErrorStyle();
        public IList<IValidator> Validators { get; } = new List<IValidator>();

        public bool Validate()
        {
            var value = _view.GetType().GetProperty(PropertyName).GetValue(_view)?.ToString();
            foreach (var validator in Validators)
            {
                if (!validator.Check(value))
                {
                    ErrorStyle.ShowError(_view, validator.Message);
                    return false;
                }
            }
            ErrorStyle.RemoveError(_view);
            return true;
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            _view = bindable;
            bindable.PropertyChanged += OnPropertyChanged;
            Group?.Add(this);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            Group?.Remove(this);
            bindable.PropertyChanged -= OnPropertyChanged;
            _view = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName)
            {
                Group?.Update();
            }
        }
    }
}
