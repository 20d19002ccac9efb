/*
 * Builds two cell contents in code, each a small control tree whose values come through name-based
 * bindings on whatever data context the control receives. The plan cell is one trimmed text block
 * with a tooltip. The status cell stacks a faint progress bar behind an icon and a text that share
 * one colour. Both builders ignore the service provider they are given.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace FolderConvert.Views;

public partial class MainWindow : Window
{
    private partial class CellBuilders
    {
        public static object BuildPlanTextBlock(IServiceProvider serviceProvider)
        {
            var planText = new TextBlock();
            // ReflectionBinding looks up the property name at runtime on the data context, so a
            // renamed or misspelled property fails quietly instead of at compile time.
            planText.Bind(TextBlock.TextProperty, new ReflectionBinding("PlanText"));
            planText.VerticalAlignment = VerticalAlignment.Center;
            planText.TextTrimming = TextTrimming.CharacterEllipsis;
            planText.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTipText"));
            return planText;
        }

        public static object BuildStatusGrid(IServiceProvider serviceProvider)
        {
            var statusGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            var progressBar = new ProgressBar();
            // Both children fill the same grid cell; the bar is added first, so it is drawn
            // underneath the status panel.
            statusGrid.Children.Add(progressBar);
            progressBar.Minimum = 0;
            // With this range, Progress is read as a fraction: 0.25 fills a quarter of the bar.
            progressBar.Maximum = 1;
            progressBar.Bind(RangeBase.ValueProperty, new ReflectionBinding("Progress"));
            progressBar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowProgress"));
            progressBar.Height = 20;
            progressBar.MinWidth = 0;
            // Low opacity lets the status text stay readable over the bar.
            progressBar.Opacity = 0.35;
            progressBar.CornerRadius = new CornerRadius(3);

            var statusPanel = new StackPanel();
            statusGrid.Children.Add(statusPanel);
            statusPanel.Orientation = Orientation.Horizontal;
            statusPanel.Spacing = 6;
            statusPanel.Margin = new Thickness(6, 0, 6, 0);

            var statusIcon = new TextBlock();
            statusPanel.Children.Add(statusIcon);
            statusIcon.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusIcon"));
            // Icon and text bind to the same StatusBrush, so they always change colour together.
            statusIcon.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("StatusBrush"));
            statusIcon.FontWeight = FontWeight.Bold;
            statusIcon.VerticalAlignment = VerticalAlignment.Center;

            var statusText = new TextBlock();
            statusPanel.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("StatusBrush"));
            statusText.VerticalAlignment = VerticalAlignment.Center;

            return statusGrid;
        }
    }
}
