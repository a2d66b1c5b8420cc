/*
 * Carries a new-tab request's target URL and the engine that raised it; both are set once, and the
 * URL is stored as given, unchecked.
 */
using System;
using JalviNex.Models;

namespace JalviNex.Controls
{
    public sealed class NewTabRequestedEventArgs : EventArgs
    {
        public NewTabRequestedEventArgs(string url, BrowserEngineKind sourceEngine)
        {
            Url = url;
            SourceEngine = sourceEngine;
        }

        public string Url { get; }

        public BrowserEngineKind SourceEngine { get; }
    }
}
