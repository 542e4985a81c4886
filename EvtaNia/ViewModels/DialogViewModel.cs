using System;
using EvtaNia.ViewModels.Commands;

namespace EvtaNia.ViewModels
{
    /// <summary>
    ///     Аргументы для закрытия диалогового окна
    /// </summary>
    public class DialogCloseRequestedEventArgs : EventArgs
    {
        /// <summary>
        ///     Результат закрытия диалогового окна
        /// </summary>
        public bool? DialogResult { get; }
        
        /// <summary>
        ///     Создание объекта <see cref="DialogCloseRequestedEventArgs"/>
        /// </summary>
        /// <param name="dialogResult"></param>
        public DialogCloseRequestedEventArgs(bool? dialogResult)
        {
            // True comes from OK and false from Close. Null is also accepted.
            DialogResult = dialogResult;
        }
    }

    /// <summary>
    ///     Объявление типизированной ViewModel для диалогового окна
    /// </summary>
    public abstract class DialogViewModel<TDataStore> : ViewModelBase
        where TDataStore : class, new()
    {
        /// <summary>
        ///     Запрос на закрытие диалогового окна
        /// </summary>
        public event EventHandler<DialogCloseRequestedEventArgs> CloseRequested;

        /// <summary>
        ///     Вызов события запроса на закрытие диалогового окна
        /// </summary>
        protected void OnCloseRequested(DialogCloseRequestedEventArgs args)
        {
            // Nothing happens if no view has subscribed.
            CloseRequested?.Invoke(this, args);
        }

        /// <summary>
        ///     Вернуть объект с сохраненными данными
        /// </summary>
        public TDataStore Storage { get; private set; }

        /// <summary>
        ///     Объявление инструмента <see cref="DelegateCommand"/> для кнопки "ОК"
        /// </summary>
        public DelegateCommand AcceptCommand { get; set; }

        /// <summary>
        ///     Объявление инструмента <see cref="DelegateCommand"/> для кнопки "Отмена"
        /// </summary>
        public DelegateCommand CloseCommand { get; set; }

        /// <summary>
        ///     Создание объекта <see cref="DialogViewModel"/>
        /// </summary>
        public DialogViewModel(TDataStore storage)
        {
            // A null storage is replaced by a new instance (hence the new() constraint), so
            // Storage is never null.
            Storage = storage ?? new TDataStore();

            // The delegates call the virtual methods, so overrides in derived dialogs take effect.
            AcceptCommand = new DelegateCommand(Accept, CanAccept);
            CloseCommand = new DelegateCommand(Close, CanClose);
        }

        /// <summary>
        ///     Вызов события закрытия диалога при нажатии на кнопку "ОК", если <see cref="Validate"/> вернул true
        /// </summary>
        protected virtual void Accept()
        {
            // When Validate returns false, no event is raised and the dialog stays open.
            if (Validate())
                OnCloseRequested(new DialogCloseRequestedEventArgs(true));
        }

        /// <summary>
        ///     Возможность нажать на кнопку "ОК"
        /// </summary>
        protected virtual bool CanAccept() => true;

        /// <summary>
        ///     Вызов события закрытия диалога при нажатии на кнопку "Закрыть"
        /// </summary>
        protected virtual void Close()
            => OnCloseRequested(new DialogCloseRequestedEventArgs(false));

        /// <summary>
        ///     Возможность нажать на кнопку "Закрыть"
        /// </summary>
        protected virtual bool CanClose() => true;

        /// <summary>
        ///     Проверка введенных пользователем данных при нажатии на кнопку "ОК"
        /// </summary>
        protected virtual bool Validate() => true;
    }

    /// <summary>
    ///     Объявление <see cref="DialogViewModel{TDataStore}"/> с объектом для передачи данных типом <see cref="object"/>
    /// </summary>
    public abstract class DialogViewModel : DialogViewModel<object>
    {
        protected DialogViewModel(object storage)
            : base(storage)
        {

        }

        /// <summary>
        /// Passing null makes the base create a plain object as Storage.
        /// </summary>
        protected DialogViewModel()
            : this(null)
        {

        }
    }
}
