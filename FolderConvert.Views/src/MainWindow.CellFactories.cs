using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace FolderConvert.Views
{
    /// <summary>
    /// A row's convert checkbox: a checked box converts, an unchecked one skips.
    /// </summary>
    internal sealed class ConvertToggleFactory : IDataTemplate
    {
        public Control? Build(object? item)
        {
            // TwoWay writes the tick back to the row's Include. Zero padding and MinWidth let the
            // box center in a narrow column.
            var check = new CheckBox
            {
                [!CheckBox.IsCheckedProperty] = new ReflectionBinding("Include") { Mode = BindingMode.TwoWay },
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0),
                MinWidth = 0
            };
            ToolTip.SetTip(check, "Convert this file");
            return check;
        }

        /// <summary>
        /// Matches any data, so every row gets this cell; "Include" is looked up by name at
        /// runtime.
        /// </summary>
        public bool Match(object? data) => true;
    }

    /// <summary>
    /// The file name cell: ellipsis when it doesn't fit, and the row's tooltip text on hover.
    /// </summary>
    internal sealed class FileNameCellFactory : IDataTemplate
    {
        public Control? Build(object? item)
        {
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("FileName"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Bound, so the hover text follows the row's ToolTipText.
            text.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTipText"));
            return text;
        }

        public bool Match(object? data) => true;
    }
}
