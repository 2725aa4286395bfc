// Stand-in for QFramework's BindableProperty<T>: a value that calls its listeners when it changes.
using System;
using System.Collections.Generic;

namespace QFramework
{
    public class BindableProperty<T>
    {
        private T mValue;
        private Action<T> mOnValueChanged;

        public BindableProperty(T defaultValue = default)
        {
            mValue = defaultValue;
        }

        public T Value
        {
            get => mValue;
            set
            {
                // Setting an equal value is ignored, as in QFramework.
                if (EqualityComparer<T>.Default.Equals(value, mValue)) return;
                mValue = value;
                mOnValueChanged?.Invoke(value);
            }
        }

        public IUnRegister Register(Action<T> onValueChanged)
        {
            mOnValueChanged += onValueChanged;
            return new CustomUnRegister(() => UnRegister(onValueChanged));
        }

        public IUnRegister RegisterWithInitValue(Action<T> onValueChanged)
        {
            onValueChanged(mValue);
            return Register(onValueChanged);
        }

        public void UnRegister(Action<T> onValueChanged) => mOnValueChanged -= onValueChanged;

        public static implicit operator T(BindableProperty<T> property) => property.Value;

        public override string ToString() => mValue?.ToString();
    }
}
