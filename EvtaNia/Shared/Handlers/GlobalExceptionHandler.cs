using EvtaNia.Services;
using EvtaNia.ViewModels;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using EvtaNia.Resources;

namespace EvtaNia.Shared.Handlers
{
    /// <summary>
    /// Hooks process-wide exception events, and nothing shown ever removes the subscriptions. A
    /// second instance subscribes again, so each exception would be handled twice. Disabled is
    /// static and silences every instance at once.
    /// </summary>
    public class GlobalExceptionHandler
    {
        #region Properties

        /// <summary>
        /// Flag for disabling all exceptions inside.
        /// </summary>
        public static bool Disabled { get; set; }

        /// <summary>
        /// Used for logging runtime exceptions.
        /// </summary>
        private ILogService LogService { get; }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Dictionary of regular expression patterns and replacements used to remove credentials from log file.
        /// </summary>
        private Dictionary<string, string> filters = new Dictionary<string, string>
        {
            { @"(?<method>storeCredentials)\((?<url>.+),(?<user>.+),(?<password>.+)\)", "${method}(${url}, ***, ***)" },
            { @"(?<method>AddZadToSignProcess)\(.*\)", "${method}(***)" },
        };

        #endregion Fields

        #region Constructor

        public GlobalExceptionHandler(ILogService logService)
        {
            // Set before subscribing, because FirstChanceException can fire as soon as the handler
            // is attached.
            LogService = logService;

            // register to appdomain first chance exception event
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Application.Current must already exist, so this handler can only be built while the
            // WPF application is running.
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// Invoked when a <see cref="Exception"/> is thrown.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            // if the handler is enabled
            if (!Disabled)
            {
                // Fires for every throw, even exceptions caught later, so handled exceptions are
                // logged too. Code here must not throw, because an exception inside this handler
                // raises the event again.
                var msg = e.Exception.Message;
                // Filters apply to the message text only, in dictionary order. Example:
                // storeCredentials(u,n,p) becomes storeCredentials(u, ***, ***).
                foreach (var filter in filters)
                    msg = Regex.Replace(msg, filter.Key, filter.Value);
                // write to log if the service is available
                this.LogService?.Error(DI.Instance.Browser.Address + "\n" + e.Exception.Source + ": " + msg + "\n" + e.Exception.StackTrace);
            }
        }

        /// <summary>
        /// Handler for unobserved <see cref="Exception"/>s that
        /// occured during a task executed asynchronously.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // if the handler is enabled
            if (!Disabled)
            {
                // Raised only when a faulted task is collected without its exception being read,
                // so it can arrive long after the failure.
                this.DisplayMessage(e.Exception);
            }
        }

        /// <summary>
        /// Handler for unhanlded <see cref="Exception"/>s that
        /// occured on WPF's 'Dispatcher' UI thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // if the handler is enabled
            if (!Disabled)
            {
                // When Disabled, nothing is displayed, but the exception is still marked handled
                // below, so the UI keeps running either way.
                this.DisplayMessage(e.Exception);
            }

            // mark as handled to prevent application shutdown
            e.Handled = true;
        }

        /// <summary>
        /// Handler for unhanlded <see cref="Exception"/>s that
        /// occured on any (mainly non-UI) thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // if the handler is enabled
            if (!Disabled)
            {
                // ExceptionObject may not be an Exception, in which case null is passed. This
                // event cannot stop the process from ending.
                this.DisplayMessage(e.ExceptionObject as Exception);
            }
        }

        #endregion Constructor

        #region Helper Methods

        /// <summary>
        /// Handles an <see cref="Exception"/> passed for display;
        /// nothing is shown to the user.
        /// </summary>
        /// <param name="exception"></param>
        private void DisplayMessage(Exception exception)
        {
        }

        #endregion Helper Methods
    }
}
