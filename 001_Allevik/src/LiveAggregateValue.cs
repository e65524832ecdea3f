/*
 * Holds a value and a validity flag, and each assignment raises PropertyChanged, even when the new
 * value equals the old one. Both setters are private, and the constructor hands out setter
 * delegates through out parameters. Only the code that creates the object can update it, while
 * everyone else only reads and listens. An optional action runs when the object is disposed
 * explicitly.
 */
using System;
using System.ComponentModel;

namespace Allevik
{
    public class LiveAggregateValue<T> : INotifyPropertyChanged, IDisposable
    {
        private Action DisposeAction;

        /// <summary>
        /// Initial values go straight to the backing fields, so construction raises no change
        /// events.
        /// </summary>
        public LiveAggregateValue(Boolean isValid, T value, out Action<Boolean> setValidity, out Action<T> setValue, Action disposeAction = null)
        {
            this._IsValid = isValid;
            this._Value = value;

            setValidity = v => this.IsValid = v;
            setValue = v => this.Value = v;

            this.DisposeAction = disposeAction;
        }

        ~LiveAggregateValue()
        {
            this.Dispose(false);
        }
        
        private Boolean _IsValid;
        public Boolean IsValid
        {
            get => this._IsValid;
            private set
            {
                this._IsValid = value;
                this.OnPropertyChanged(nameof(this.IsValid));
            }
        }

        private T _Value;
        public T Value
        {
            get => this._Value;
            private set
            {
                this._Value = value;
                this.OnPropertyChanged(nameof(this.Value));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.PropertyChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged(String propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean cleanUpManagedObjects)
        {
            if (cleanUpManagedObjects)
            {
                // The finalizer passes false, so this action runs only through an explicit Dispose
                // call.
                this.DisposeAction?.Invoke();
            }
        }
    }
}
