using System.Windows;
using System.Windows.Controls;

namespace AppRescate;

/// <summary>
/// A small modal question: the message above one button per choice, in the window's language
/// and direction.
/// </summary>
public static class AskDialog
{
    /// <summary>
    /// Shows the dialog over <paramref name="owner"/> and returns the index of the button clicked,
    /// or -1 when it is closed without one.
    /// </summary>
    public static int Show(Window owner, string title, string message, params string[] buttons)
    {
        var choice = -1;
        var window = new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            MaxWidth = 560,
            FontFamily = owner.FontFamily,
            FlowDirection = owner.FlowDirection,
            Language = owner.Language,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            var index = i;
            var button = new Button { Content = buttons[i], Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsDefault = i == 0 };
            button.Click += (_, _) => { choice = index; window.Close(); };
            row.Children.Add(button);
        }
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        body.Children.Add(row);
        window.Content = body;
        window.ShowDialog();
        return choice;
    }
}
