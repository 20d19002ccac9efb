using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FolderConvert.Views;

/// <summary>The small modal windows: a message, a yes/no question and a text to read or copy.</summary>
public static class Dialogs
{
    public static Task Info(Window owner, string title, string text) =>
        Show(owner, title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }, "OK", null, false);

    /// <summary>True when the user chose <paramref name="yes"/>. A dangerous action gets a red button.</summary>
    public static Task<bool> Confirm(Window owner, string title, string text, string yes, string no, bool danger) =>
        Show(owner, title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }, yes, no, danger);

    /// <summary>A long text (details, ffmpeg messages) that can be selected and copied.</summary>
    public static Task ShowText(Window owner, string title, string text) =>
        Show(owner, title, new ScrollViewer
        {
            Width = 820,
            MaxHeight = 560,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new SelectableTextBlock { Text = text, FontFamily = new FontFamily("monospace"), FontSize = 12 },
        }, "Close", null, false);

    private static async Task<bool> Show(Window owner, string title, Control content, string yes, string? no, bool danger)
    {
        var answer = false;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var yesButton = new Button { Content = yes, IsDefault = true, Classes = { "accent" } };
        if (danger) yesButton.Background = new ImmutableSolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
        yesButton.Click += (_, _) => { answer = true; dialog.Close(); };
        buttons.Children.Add(yesButton);
        if (no is not null)
        {
            var noButton = new Button { Content = no, IsCancel = true };
            noButton.Click += (_, _) => dialog.Close();
            buttons.Children.Add(noButton);
        }
        dialog.Content = new StackPanel { Margin = new Thickness(20), Spacing = 16, Children = { content, buttons } };
        await dialog.ShowDialog(owner);
        return answer;
    }
}

/// <summary>The banner colours: faint tints that work in light and dark themes.</summary>
public static class Palette
{
    public static readonly IBrush OkBg = new ImmutableSolidColorBrush(0x2638A169);
    public static readonly IBrush WarningBg = new ImmutableSolidColorBrush(0x26E08A00);
    public static readonly IBrush ErrorBg = new ImmutableSolidColorBrush(0x26D93838);
}

/// <summary>A menu command that runs an async action.</summary>
public sealed class AsyncCommand(Func<Task> run) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public async void Execute(object? parameter) => await run();
}
