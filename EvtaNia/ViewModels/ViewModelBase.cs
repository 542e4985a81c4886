using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EvtaNia.ViewModels
{
    /// <summary>
    ///     Базовый класс для ViewModel'ов с поддержкой <see cref="INotifyPropertyChanged" /> и
    ///     <see cref="INotifyDataErrorInfo" />
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        // Произошло измененния свойства
        public event PropertyChangedEventHandler PropertyChanged;

        // Произошло измененние ошибок свойства
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        // Словарь ошибок
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        // Текстовое описание ошибок
        private string _errorsSummary = string.Empty;

        /// <summary>
        ///     Создание базового View Model
        /// </summary>
        public ViewModelBase()
        {

        }

        /// <summary>
        ///     Вызов события об изменении свойства
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        ///     Вызов события ошибки об изменении свойства
        /// </summary>
        protected virtual void OnErrorsChanged(string propertyName = null)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        ///     Установка значения для свойства
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Without a property name nothing is set, and false is returned.
            if (string.IsNullOrEmpty(propertyName))
                return false;
            // An equal value returns false and raises no change event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        /// <summary>
        ///     Установка значения для свойства модели
        /// </summary>
        protected bool SetProperty(object model, object value, [CallerMemberName] string propertyName = null)
        {
            if (string.IsNullOrEmpty(propertyName))
                return false;

            // The model property is found by the caller's name, so the wrapping view-model
            // property must have the same name as the public instance property on the model.
            var property = model.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
                return false;

            var oldValue = property.GetValue(model);

            // A null old value is always overwritten, even with null.
            if (oldValue != null && oldValue.Equals(value))
                return false;
            // A read-only model property is left as it is and reported as unchanged.
            if (!property.CanWrite)
                return false;

            property.SetValue(model, value);
            // The change is raised on this view model, not on the model.
            OnPropertyChanged(propertyName);

            return true;
        }

        #region INotifyDataErrorInfo implementation

        /// <summary>
        ///     Получить все ошибки свойства
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
            => _errors.ContainsKey(propertyName) ? _errors[propertyName] : null;

        /// <summary>
        ///     Получить все ошибки
        /// </summary>
        public IEnumerable<string> GetErrors()
            => _errors.SelectMany(e => e.Value);

        /// <summary>
        ///     Добавить ошибку для свойства
        /// </summary>
        protected void AddError(string error, [CallerMemberName] string propertyName = null)
        {
            // Errors accumulate per property. The same message added twice appears twice in the
            // summary.
            if (!_errors.ContainsKey(propertyName))
                _errors.Add(propertyName, new List<string>());

            _errors[propertyName].Add(error);

            UpdateSummary();

            OnErrorsChanged(propertyName);
        }

        /// <summary>
        ///     Удаление ошибок свойства
        /// </summary>
        protected void ClearErrors([CallerMemberName] string propertyName = null)
        {
            // Removing the key also makes HasErrors false once no property has entries.
            _errors.Remove(propertyName);

            // The summary has one line per error across all properties. For example, one error on
            // one property and two on another give three lines.
            UpdateSummary();

            OnErrorsChanged(propertyName);
        }

        /// <summary>
        ///     Возвращает <c>true</c> если есть ошибки
        /// </summary>
        public bool HasErrors => _errors.Any();

        /// <summary>
        ///     Текстовая сводка об ошибках
        /// </summary>
        public string ErrorSummary
        {
            get => _errorsSummary;
            set
            {
                _errorsSummary = value;
                OnPropertyChanged(nameof(ErrorSummary));
            }
        }

        /// <summary>
        ///     Обновить сводку об ошибках
        /// </summary>
        private void UpdateSummary()
            => ErrorSummary = string.Join(Environment.NewLine, _errors.Select(e => string.Join(Environment.NewLine, e.Value)));

        #endregion
    }
}
