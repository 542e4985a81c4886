/*
 * Builds one Autofac container holding the app's services and exposes it through a lazily created
 * process-wide instance. The constructor registers each service by a factory lambda and builds the
 * container; after that, Create and the service properties resolve from that root container. Each
 * registration is InstancePerLifetimeScope and every resolve goes to the root scope, so repeated
 * reads of a property such as Log return the same object for the life of the container. The
 * navigation service receives its view-model-to-view pairs inside its factory, before any caller
 * gets the instance.
 */
using Autofac;

using EvtaNia.Services;
using EvtaNia.Shared.Signing;
using EvtaNia.ViewModels;
using EvtaNia.Views;

namespace EvtaNia.Shared
{
    /// <summary>
    ///     Ресурсы и библиотеки для внедрения зависимостей
    /// </summary>
    public class DI
    {
        // Заполнение контейнера
        private readonly IContainer _container;

        /// <summary>
        ///     Создание объекта <see cref="DI"/>
        /// </summary>
        public DI()
        {
            // Every registration below has to be added before Build at the end of the constructor.
            var builder = new ContainerBuilder();

            builder
                .Register(c => new BrowserService())
                .As<IBrowserService>()
                .InstancePerLifetimeScope();

            builder
                .Register(c => new Log4NetService("App"))
                .As<ILogService>()
                .InstancePerLifetimeScope();

            builder.Register(c => new PdfSignProvider())
                .As<ISignProvider>()
                    .InstancePerLifetimeScope();

            builder
                .Register(c => new SecurityService())
                .As<ISecurityService>()
                .InstancePerLifetimeScope();

            // Its dependencies are resolved from the same container, so the sign service shares
            // the one provider and log instances that ISignProvider and ILogService resolve to.
            builder
                .Register(c => new SignService(c.Resolve<ISignProvider>(), c.Resolve<ILogService>()))
                .As<ISignService>()
                .InstancePerLifetimeScope();
            
            builder
                .Register(c => new WebService())
                .As<IWebService>()
                .InstancePerLifetimeScope();

            // This factory runs on the first resolve of INavigationService and pairs each dialog
            // view model type with its view before the instance is handed out.
            builder
                .Register(c =>
                {
                    var navigation = new NavigationService();

                    navigation.Register<MainViewModel, MainView>();
                    navigation.Register<MessageDialogViewModel, MessageDialogView>();
                    navigation.Register<CredentialsSaveViewModel, CredentialsSaveView>();
                    navigation.Register<CredentialsSelectViewModel, CredentialsSelectView>();
                    navigation.Register<CredentialViewModel, CredentialView>();
                    navigation.Register<WarningDialogViewModel, WarningDialogView>();
                    navigation.Register<SettingsViewModel, SettingsView>();
                    navigation.Register<BookmarkViewModel, BookmarkView>();
                    navigation.Register<AboutViewModel, AboutView>();
                    navigation.Register<ChangeLogViewModel, ChangeLogView>();
                    navigation.Register<ConfirmDialogViewModel, ConfirmDialogView>();

                    return navigation;
                })
                .As<INavigationService>()
                .InstancePerLifetimeScope();

            // _container is the root scope that Create and every service property below resolve
            // from.
            _container = builder.Build();
        }

        /// <summary>
        ///     Создать объект зарегистрированный из контейнера
        /// </summary>
        public T Create<T>()
            => _container.Resolve<T>();

        #region Singleton

        /// <summary>
        ///     Только для lock
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        ///     Одиночка для доступа к ресурсам
        /// </summary>
        private static DI _instance = null;

        /// <summary>
        ///     Получение ресурса и библиотек из контейнера.
        /// </summary>
        public static DI Instance
        {
            // The outer null check skips the lock once the instance exists. The inner check, made
            // under the lock, stops a thread that waited on the lock from building a second
            // container.
            get
            {
                if (_instance == null)
                {
                    lock (_locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new DI();
                        }
                    }
                }

                return _instance;
            }
        }

        #endregion

        #region Services

        # region Browser

        /// <summary>
        ///     Обозреватель
        /// </summary>
        public IBrowserService Browser
            => _container.Resolve<IBrowserService>();

        #endregion

        # region Log

        /// <summary>
        ///     Журналирование
        /// </summary>
        public ILogService Log
            => _container.Resolve<ILogService>();

        #endregion

        # region Navigation

        /// <summary>
        ///     Навигация по диалоговым окнам
        /// </summary>
        public INavigationService Navigation
            => _container.Resolve<INavigationService>();

        #endregion

        # region Security

        /// <summary>
        ///     Безопасность
        /// </summary>
        public ISecurityService Security
            => _container.Resolve<ISecurityService>();

        #endregion

        # region Sign

        /// <summary>
        ///     Подписывание
        /// </summary>
        public ISignService Sign
            => _container.Resolve<ISignService>();

        #endregion

        # region Web

        /// <summary>
        ///     Веб сервис
        /// </summary>
        public IWebService Web
            => _container.Resolve<IWebService>();

        #endregion

        #endregion
    }
}
