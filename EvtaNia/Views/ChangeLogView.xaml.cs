/*
 * Code-behind that loads this view's markup, then picks a change log HTML file by the current
 * language code and shows it in the web browser control.
 */
using System;
using EvtaNia.Shared.Helpers;

namespace EvtaNia.Views;

public partial class ChangeLogView
{
    #region Bindings

    public string Text { get; set; }

    #endregion

    public ChangeLogView()
    {
        // This runs first so that ChangeLogWebBrowser exists before its Source is set below.
        InitializeComponent();

        var language = LocalizationHelper.GetLanguageCode();
        var path = AppDomain.CurrentDomain.BaseDirectory;
        // Any code other than cs-CZ or sk-SK falls back to English; sk-SK, for example, gives the
        // base directory plus changelog\changelog_sk.html.
        switch (language)
        {
            case "cs-CZ":
                path += @"changelog\changelog_cz.html";
                break;
            case "sk-SK":
                path += @"changelog\changelog_sk.html";
                break;
            default:
                path += @"changelog\changelog_en.html";
                break;
        }

        // Load change log
        ChangeLogWebBrowser.Source = new Uri(path);
    }
}
