using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using EvtaNia.ViewModels.Commands;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EvtaNia.ViewModels
{
    public class AboutViewModel : DialogViewModel
    {
        #region Properties
        public string Version
        {
            get => _model.Version;
            set
            {
                if (value != _model.Version)
                {
                    _model.Version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        public string BrowserVersion
        {
            get => _model.BrowserVersion;
            set
            {
                if (value != _model.BrowserVersion)
                {
                    _model.BrowserVersion = value;
                    OnPropertyChanged(nameof(BrowserVersion));
                }
            }
        }

        public string CopyrightYear
        {
            get => _model.CopyrightYear;
            set
            {
                if (value != _model.CopyrightYear)
                {
                    _model.CopyrightYear = value;
                    OnPropertyChanged(nameof(CopyrightYear));
                }
            }
        }

        public bool AllowLog
        {
            get => _model.AllowLog;
            set
            {
                if (value != _model.AllowLog)
                {
                    _model.AllowLog = value;
                    OnPropertyChanged(nameof(AllowLog));
                }
            }
        }

        public DelegateCommand LoadCommand { get; set; }

        public DelegateCommand OpenLogCommand { get; set; }
        #endregion

        /// <summary>
        /// The single model behind every property; the view model keeps no other copy of these
        /// values.
        /// </summary>
        public readonly AboutModel _model = new();

        public AboutViewModel()
        {
            // Runs before the commands are created, so the property notifications raised here fire
            // while both commands are still null.
            LoadData();

            LoadCommand = new DelegateCommand(LoadData);
            OpenLogCommand = new DelegateCommand(OpenLog, CanReadLog);
        }

        private void LoadData()
        {
            Version = $"{Assembly.GetExecutingAssembly().GetName().Version} ({RuntimeInformation.ProcessArchitecture.ToString().ToLower()})";
            BrowserVersion = CefSharp.Cef.ChromiumVersion;
            CopyrightYear = DateTime.Now.Year.ToString();
            AllowLog = true;
        }

        #region Private methods
        private void OpenLog()
        {
            DI.Instance.Navigation.ShowChangeLogDialog();
        }

        /// <summary>
        /// The command evaluates this to decide whether the change log button is enabled.
        /// </summary>
        private bool CanReadLog() => AllowLog;
        #endregion
    }
}
