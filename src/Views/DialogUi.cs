/*
 * Builds what windows made in code share: Setup gives a window its title, size, the application's
 * Window style, a place centred on its owner and help for a topic, and Button makes a button that
 * runs an action on click and carries an icon chosen from its caption.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelbeZa.Haushaltsplan.Services;

namespace BelbeZa.Haushaltsplan.Views;

/// <summary>What every code-only window shares: title, size, the Window style, place and F1 help, and buttons with their icon.</summary>
public static class DialogUi
{
    public static void Setup(Window window, string title, double width, double height, string helpTopic)
    {
        window.Title = title; window.Width = width; window.Height = height;
        // The style is looked up with the Window type as key, as an implicit Window style is
        // stored; FindResource throws if no such resource exists.
        window.Style = (Style)Application.Current.FindResource(typeof(Window));
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HelpService.Attach(window, helpTopic);
    }

    public static Button Button(string caption, Action action, bool isDefault)
    {
        var button = new Button { Content = caption, IsDefault = isDefault, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => action();
        UiIcons.SetSymbol(button, UiIcons.ForCaption(caption));
        return button;
    }
}
