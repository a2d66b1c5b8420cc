/*
 * One entry of the tab strip: the tab's view, the engine it is in now, the address it opens on its
 * first selection and the last state its view reported. The strip binds Title and IsActive, so
 * those two raise PropertyChanged.
 */
using System.ComponentModel;
using JalviNex.Controls;
using JalviNex.Models;
using JalviNex.Services;

namespace JalviNex;

public sealed class BrowserTabItem : INotifyPropertyChanged
{
    private string _title;
    private bool _isActive;

    public BrowserTabItem(BrowserTabView view, BrowserEngineKind engine, string pendingUrl)
    {
        View = view;
        Engine = engine;
        PendingUrl = pendingUrl;
        // Until the view reports, the title comes from the pending address.
        _title = AppPaths.IsStartPage(pendingUrl)
            ? "新标签页"
            : InternalPageRoutes.TryParse(pendingUrl, out var page) ? InternalPageRoutes.GetTitle(page) : pendingUrl;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BrowserTabView View { get; }
    public BrowserEngineKind Engine { get; private set; }
    public string PendingUrl { get; }
    public BrowserNavigationState? LastState { get; private set; }
    public bool HasNavigated { get; set; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }
    }

    public string Title
    {
        get => _title;
        private set
        {
            if (_title != value)
            {
                _title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
    }

    /// <summary>
    /// Keeps the state and takes its engine and title; a blank title falls back to the URL.
    /// </summary>
    public void ApplyState(BrowserNavigationState state)
    {
        LastState = state;
        Engine = state.Engine;
        Title = string.IsNullOrWhiteSpace(state.Title) ? state.Url : state.Title;
    }
}
