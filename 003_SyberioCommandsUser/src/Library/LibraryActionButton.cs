/*
 * Adapts a WPF Button to ILibraryActionButton so callers can drive it through the interface. Its
 * enabled state, content and visibility are read and written directly on the wrapped control.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Syberio.Commands.User.Library;

public sealed class LibraryActionButton : ILibraryActionButton
{
    private readonly Button _button;

    public LibraryActionButton(Button button)
    {
        // Null is rejected here, so the property accessors never need their own checks.
        this._button = button ?? throw new ArgumentNullException(ea.vf.DH());
    }

    public bool IsEnabled
    {
        get
        {
            return this._button.IsEnabled;
        }

        set
        {
            this._button.IsEnabled = value;
        }
    }

    public object? Content
    {
        get
        {
            return this._button.Content;
        }

        set
        {
            this._button.Content = value;
        }
    }

    public Visibility Visibility
    {
        get
        {
            return this._button.Visibility;
        }

        set
        {
            this._button.Visibility = value;
        }
    }
}
