/*
 * Carries one navigation-state snapshot with a browser state-change event; the state is fixed at
 * construction and cannot change afterwards.
 */
using System;
using JalviNex.Models;

namespace JalviNex.Controls
{
    public sealed class BrowserStateChangedEventArgs : EventArgs
    {
        public BrowserStateChangedEventArgs(BrowserNavigationState state)
        {
            State = state;
        }

        public BrowserNavigationState State { get; }
    }
}
