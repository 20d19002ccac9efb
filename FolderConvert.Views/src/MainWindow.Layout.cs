/*
 * Builds the whole main window in code: size and drag-and-drop, a set of class-based styles, then
 * a DockPanel with a source-folder strip and a hidden ffmpeg banner at the top, a status bar at
 * the bottom, and a main area of option expanders beside the conversion queue. Every control that
 * other code may need goes through the local Named helper, which records it in one NameScope. That
 * scope is attached to the window and completed only after the last control exists. Queue cells
 * come from template factories, two of them built from CellBuilders methods with the service
 * provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FolderConvert.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, with the window passed in, so all construction happens in one pass; the local
    /// helpers capture names and serviceProvider, and everything they create belongs to this one
    /// call.
    /// </summary>
    private static void BuildWindowContent(IServiceProvider serviceProvider, MainWindow window)
    {
        // A single scope for every named control; it is attached to the window and completed only
        // at the end of the method, after all Named calls.
        var names = new NameScope();

        // Sets Name, registers the control under that name in the shared scope, and returns the
        // same instance, so a control can be built, named and added in one expression. Each name
        // is used once in this method, since one scope holds them all.
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            names.Register(name, control);
            return control;
        }

        // Sets the Grid.Row and Grid.Column attached properties, which only take effect once the
        // control is a child of a Grid; Place(x, 1, 5) puts x in the second row, sixth column.
        static T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        // Attaches tooltip text and returns the control; nesting order with Place and Named does
        // not matter, because all three act on and return the same instance.
        static T Tip<T>(T control, string tip) where T : Control
        {
            ToolTip.SetTip(control, tip);
            return control;
        }

        // Row label for a form grid. Only the row is set, so it lands in column 0, the 110-wide
        // label column of FormGrid, and the "field" style centres it vertically with 8 px on its
        // right.
        static TextBlock Field(string text, int row)
        {
            var block = new TextBlock { Text = text, Classes = { "field" } };
            Grid.SetRow(block, row);
            return block;
        }

        // Two-column form: a fixed 110 label column and a star column for the input. The rows
        // string needs one entry per row index used, for example "Auto,Auto,Auto" for rows 0–2.
        // The "form" class switches on the ComboBox and TextBox styles for its direct children.
        static Grid FormGrid(string rows) => new()
        {
            Classes = { "form" },
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions(rows),
        };

        // Turns a builder that takes the service provider into a data template. The template's
        // item and name-scope arguments are ignored, and a new control is built on every call. The
        // result is cast to Control, so a builder returning anything else throws
        // InvalidCastException when a cell is built.
        IDataTemplate CellTemplate(Func<IServiceProvider, object> build) =>
            new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider));

        window.Title = "FolderConvert — Convert all videos in a folder";
        window.Width = 1360;
        window.Height = 860;
        // With the options column at its initial 380, MinWidth 1000 still leaves the queue side
        // about 1000 − 24 margin − 380 − 6 splitter = 590 pixels.
        window.MinWidth = 1000;
        window.MinHeight = 600;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Makes the window itself a drop target; no drop handler is attached in this method.
        DragDrop.SetAllowDrop(window, true);

        // ------------------------------------------------------------- Styles

        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Visual.OpacityProperty, 0.7),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)),
            },
        });
        // Is<> rather than OfType<>, so the banner's SelectableTextBlock gets the hint style too.
        window.Styles.Add(new Style(x => x.Is<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        // Child() matches only direct children of a "form" grid, so PresetBox, which sits in a
        // plain StackPanel, sets its own stretch.
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("form").Child().OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
            },
        });
        // Gives TextBoxes the same 2 px vertical margin as the ComboBoxes, so mixed form rows line
        // up.
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("form").Child().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
            },
        });
        // Applies to every Expander in the window; stretching both the expander and its content
        // lets the option grids fill the width of the options column.
        window.Styles.Add(new Style(x => x.OfType<Expander>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            },
        });
        // Only CheckBoxes that are direct children of an "options" panel get this margin. A
        // CheckBox with a local Margin, such as KeepStructureBox, keeps its own value, because
        // local values outrank style setters.
        window.Styles.Add(new Style(x => x.OfType<StackPanel>().Class("options").Child().OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
            },
        });
        // Pads the buttons of the list toolbar. The action bar is a WrapPanel without this class,
        // so its buttons set their padding one by one.
        window.Styles.Add(new Style(x => x.OfType<StackPanel>().Class("bar").Child().OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
            },
        });
        // Horizontal padding for every queue cell, template cells included.
        window.Styles.Add(new Style(x => x.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0, 6, 0)),
            },
        });

        // A DockPanel gives its last child the space that is left, so the order of Children.Add
        // matters. The top strips and the bottom status bar are added first; mainGrid is added
        // last with no Dock set and takes the rest.
        var root = new DockPanel();
        window.Content = root;

        // -------------------------------------------------------- Source folder

        var dropZone = Named(new Border { Classes = { "dropzone" }, Margin = new Thickness(12, 12, 12, 6) }, "DropZone");
        // Dock.Top stacks in the order children are added, so the drop zone sits above the ffmpeg
        // banner added after it.
        DockPanel.SetDock(dropZone, Dock.Top);
        root.Children.Add(dropZone);

        // Row 0 holds the spanning label. Row 1 holds the path box in the star column, followed by
        // five auto-sized controls in columns 1–5.
        var sourceGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        dropZone.Child = sourceGrid;

        var sourceLabel = new TextBlock
        {
            Classes = { "label" },
            Text = "VIDEO FOLDER — drag a folder (or video files) anywhere onto this window, or browse",
        };
        // Spans all six columns, so the long label is not squeezed into the star column.
        Grid.SetColumnSpan(sourceLabel, 6);
        sourceGrid.Children.Add(sourceLabel);

        // The path box takes the star column, so it absorbs width changes while the buttons keep
        // their natural size.
        sourceGrid.Children.Add(Tip(Place(Named(new TextBox
        {
            PlaceholderText = "Select or drop a folder with videos…",
        }, "SourcePath"), 1, 0), "Folder to convert. Press Enter to scan. Several folders can be separated with ;"));

        sourceGrid.Children.Add(Tip(Place(Named(new Button
        {
            Content = "▾",
            Margin = new Thickness(4, 0, 0, 0),
        }, "RecentButton"), 1, 1), "Recent folders"));

        sourceGrid.Children.Add(Place(Named(new Button
        {
            Content = "Browse…",
            Margin = new Thickness(4, 0, 0, 0),
        }, "BrowseButton"), 1, 2));

        sourceGrid.Children.Add(Tip(Place(Named(new Button
        {
            Content = "Add files…",
            Margin = new Thickness(4, 0, 0, 0),
        }, "AddFilesButton"), 1, 3), "Add individual video files to the list"));

        sourceGrid.Children.Add(Place(Named(new CheckBox
        {
            Content = "Include subfolders",
            Margin = new Thickness(12, 0, 0, 0),
        }, "SubfoldersBox"), 1, 4));

        sourceGrid.Children.Add(Tip(Place(Named(new Button
        {
            Content = "⟳ Scan",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(14, 6, 14, 6),
        }, "ScanButton"), 1, 5), "Find all videos in the folder and read their format (F5)"));

        // ------------------------------------------------------- ffmpeg banner

        var ffmpegBanner = Named(new Border
        {
            Margin = new Thickness(12, 0, 12, 6),
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0x26E08A00),
            IsVisible = false,
        }, "FFmpegBanner");
        // Starts hidden, and a hidden element takes no layout space. When made visible it appears
        // directly below the drop zone, because it is docked to the top after it.
        DockPanel.SetDock(ffmpegBanner, Dock.Top);
        root.Children.Add(ffmpegBanner);

        // Message in the star column and two buttons in auto columns 1 and 2. The grid has a
        // single row, so Place only needs row 0.
        var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        ffmpegBanner.Child = bannerGrid;

        bannerGrid.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // This is the fixed heading. The SelectableTextBlock below it starts empty;
                    // its local FontSize of 12 overrides the 11 that the hint style would set.
                    FontWeight = FontWeight.SemiBold,
                    Text = "ffmpeg was not found — it is needed to convert videos.",
                },
                Named(new SelectableTextBlock { Classes = { "hint" }, FontSize = 12 }, "FFmpegHelpText"),
            },
        });

        bannerGrid.Children.Add(Place(Named(new Button
        {
            Classes = { "accent" },
            Content = "Download ffmpeg automatically",
            Margin = new Thickness(8, 0, 0, 0),
        }, "DownloadFFmpegButton"), 0, 1));

        bannerGrid.Children.Add(Place(Named(new Button
        {
            Content = "Choose ffmpeg…",
            Margin = new Thickness(8, 0, 0, 0),
        }, "LocateFFmpegButton"), 0, 2));

        // ---------------------------------------------------------- Status bar

        var statusBar = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        // Bound to a theme resource through an observable rather than assigned once, so the border
        // colour follows changes to that resource. The queue grid's border uses the same brush.
        statusBar.Bind(Border.BorderBrushProperty, statusBar.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
        root.Children.Add(statusBar);

        // Columns: 260 for the progress bar, a star column for the status text, then auto columns
        // for the ffmpeg text and the Log button.
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*,Auto,Auto") };
        statusBar.Child = statusGrid;

        // Range 0–1, so the value is a fraction of the whole: 0.25 fills a quarter of the 260-wide
        // bar. It starts hidden and sits in column 0 by default.
        statusGrid.Children.Add(Named(new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        }, "OverallProgress"));

        // CharacterEllipsis keeps long messages on one line inside the star column, cutting them
        // off instead of pushing the right-hand items out.
        statusGrid.Children.Add(Place(Named(new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = "Drop a folder with videos, choose a format and press Start.",
        }, "StatusText"), 0, 1));

        // Starts with no text and sizes to its content in its auto column.
        statusGrid.Children.Add(Place(Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            FontSize = 12,
            Margin = new Thickness(0, 0, 10, 0),
        }, "FFmpegText"), 0, 2));

        statusGrid.Children.Add(Place(Named(new Button
        {
            Content = "Log ▾",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
        }, "LogButton"), 0, 3));

        // ---------------------------------------------------------- Main area

        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("380,6,*"),
            Margin = new Thickness(12, 0, 12, 6),
        };
        // Added last without a Dock value, so it fills the space between the top strips and the
        // status bar. Columns: 380 for options, 6 for the splitter, star for the queue.
        root.Children.Add(mainGrid);

        // Horizontal scrolling is disabled, so content is measured at the column width and hint
        // text wraps instead of widening the panel. The right padding of 10 keeps the vertical
        // scrollbar clear of the controls.
        var optionsScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(optionsScroll, 0);
        mainGrid.Children.Add(optionsScroll);

        var options = new StackPanel();
        optionsScroll.Content = options;

        options.Children.Add(new TextBlock { Classes = { "label" }, Text = "CONVERT TO" });
        // Not inside a form grid, so it sets its own stretch.
        options.Children.Add(Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "PresetBox"));
        options.Children.Add(Named(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(2, 4, 0, 8),
        }, "PresetDescription"));

        // Starts hidden, and its ValidationText child wraps at the column width.
        var validationBanner = Named(new Border
        {
            Background = new ImmutableSolidColorBrush(0x26D93838),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 8),
            IsVisible = false,
        }, "ValidationBanner");
        validationBanner.Child = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        }, "ValidationText");
        options.Children.Add(validationBanner);

        // Format & quality
        var formatPanel = new StackPanel { Classes = { "options" } };
        // Only this expander starts open; the other three start collapsed.
        options.Children.Add(new Expander { Header = "Format & quality", IsExpanded = true, Content = formatPanel });

        // Seven Auto rows for row indexes 0–6, Container through Encoder.
        var formatGrid = FormGrid("Auto,Auto,Auto,Auto,Auto,Auto,Auto");
        formatPanel.Children.Add(formatGrid);

        formatGrid.Children.Add(Field("Container", 0));
        formatGrid.Children.Add(Place(Named(new ComboBox(), "ContainerBox"), 0, 1));
        formatGrid.Children.Add(Field("Video", 1));
        formatGrid.Children.Add(Place(Named(new ComboBox(), "VideoBox"), 1, 1));
        formatGrid.Children.Add(Field("Audio", 2));
        formatGrid.Children.Add(Place(Named(new ComboBox(), "AudioBox"), 2, 1));
        formatGrid.Children.Add(Field("Quality", 3));
        formatGrid.Children.Add(Tip(Place(Named(new ComboBox(), "QualityBox"), 3, 1),
            "Constant quality: the encoder uses as many bits as each scene needs. 'High' is visually lossless for most content."));
        formatGrid.Children.Add(Field("Speed", 4));
        formatGrid.Children.Add(Tip(Place(Named(new ComboBox(), "SpeedBox"), 4, 1),
            "Slower = smaller files at the same quality. 'Fast' is a good balance."));
        formatGrid.Children.Add(Field("Resolution", 5));
        formatGrid.Children.Add(Tip(Place(Named(new ComboBox(), "ResolutionBox"), 5, 1),
            "Larger videos are scaled down to fit (portrait videos too). Smaller videos are never enlarged."));
        formatGrid.Children.Add(Field("Encoder", 6));
        formatGrid.Children.Add(Tip(Place(Named(new ComboBox(), "HardwareBox"), 6, 1),
            "GPU encoders are 5–20× faster but make slightly larger files at the same quality."));

        // The left margin of 110 equals the FormGrid label column, so this hint lines up under the
        // inputs instead of under the labels.
        formatPanel.Children.Add(Named(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(110, 0, 0, 4),
        }, "HardwareStatus"));
        formatPanel.Children.Add(Tip(Named(new CheckBox
        {
            Content = "Keep streams that already have the right codec",
        }, "SmartCopyBox"), "E.g. H.264 video stays untouched when converting to H.264: much faster and no quality loss. Only the parts that need it are converted."));
        formatPanel.Children.Add(Tip(Named(new CheckBox
        {
            Content = "Skip files that are already in this format",
        }, "SkipCompatibleBox"), "Files that already have the right container and codecs are left alone (when writing next to the originals)."));

        // Audio & subtitles
        var audioPanel = new StackPanel { Classes = { "options" } };
        options.Children.Add(new Expander { Header = "Audio & subtitles", Content = audioPanel });

        // Five rows, indexes 0–4, from Audio tracks to Subtitles.
        var audioGrid = FormGrid("Auto,Auto,Auto,Auto,Auto");
        audioPanel.Children.Add(audioGrid);

        audioGrid.Children.Add(Field("Audio tracks", 0));
        audioGrid.Children.Add(Place(Named(new ComboBox(), "AudioTracksBox"), 0, 1));
        audioGrid.Children.Add(Field("Languages", 1));
        audioGrid.Children.Add(Tip(Place(Named(new TextBox { PlaceholderText = "e.g. nld, dut, eng" }, "LanguagesBox"), 1, 1),
            "Language codes in order of preference (ISO 639-2: nld/dut = Dutch, eng = English, ger/deu = German, fre/fra = French). The first match becomes the default track."));
        audioGrid.Children.Add(Field("Channels", 2));
        audioGrid.Children.Add(Place(Named(new ComboBox(), "ChannelsBox"), 2, 1));
        audioGrid.Children.Add(Field("Bitrate", 3));
        audioGrid.Children.Add(Tip(Place(Named(new ComboBox(), "BitrateBox"), 3, 1),
            "For stereo. Surround tracks get proportionally more (5.1 = 3×)."));
        audioGrid.Children.Add(Field("Subtitles", 4));
        audioGrid.Children.Add(Place(Named(new ComboBox(), "SubtitlesBox"), 4, 1));

        audioPanel.Children.Add(Tip(Named(new CheckBox
        {
            Content = "Add an extra stereo track for surround audio",
        }, "AddStereoBox"), "TVs, phones and browsers that cannot play 5.1 then use the stereo track, so the server does not need to transcode."));

        // Output
        var outputPanel = new StackPanel { Classes = { "options" }, Spacing = 2 };
        options.Children.Add(new Expander { Header = "Output", Content = outputPanel });

        // The shared GroupName makes these two radio buttons mutually exclusive; neither is
        // checked here.
        outputPanel.Children.Add(Named(new RadioButton { GroupName = "out", Content = "Next to the original files" }, "NextToOriginalRadio"));
        outputPanel.Children.Add(Named(new RadioButton { GroupName = "out", Content = "In a separate folder:" }, "SeparateFolderRadio"));

        // Indented by 22 so the folder box sits under the second radio button's text;
        // KeepStructureBox uses the same indent.
        var outputFolderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(22, 0, 0, 2),
        };
        outputPanel.Children.Add(outputFolderGrid);
        // No Place call, so it defaults to row 0, column 0, which is the star column.
        outputFolderGrid.Children.Add(Named(new TextBox
        {
            PlaceholderText = "Output folder, e.g. your media server library",
        }, "OutputFolderBox"));
        outputFolderGrid.Children.Add(Place(Named(new Button
        {
            Content = "▾",
            Margin = new Thickness(4, 0, 0, 0),
        }, "OutputRecentButton"), 0, 1));
        outputFolderGrid.Children.Add(Place(Named(new Button
        {
            Content = "…",
            Margin = new Thickness(4, 0, 0, 0),
        }, "OutputBrowseButton"), 0, 2));

        outputPanel.Children.Add(Named(new CheckBox
        {
            Content = "Recreate the subfolders",
            Margin = new Thickness(22, 0, 0, 4),
        }, "KeepStructureBox"));

        // Three rows: name suffix, handling of an existing file, and handling of the original.
        var outputGrid = FormGrid("Auto,Auto,Auto");
        outputPanel.Children.Add(outputGrid);
        outputGrid.Children.Add(Field("Name suffix", 0));
        outputGrid.Children.Add(Place(Named(new TextBox { PlaceholderText = "(none) e.g.  [x265]" }, "SuffixBox"), 0, 1));
        outputGrid.Children.Add(Field("If it exists", 1));
        outputGrid.Children.Add(Place(Named(new ComboBox(), "ExistingBox"), 1, 1));
        outputGrid.Children.Add(Field("Original", 2));
        outputGrid.Children.Add(Tip(Place(Named(new ComboBox(), "OriginalBox"), 2, 1),
            "What happens with the original after a successful (and verified) conversion."));

        outputPanel.Children.Add(Named(new CheckBox { Content = "Keep the original file date" }, "PreserveDatesBox"));
        outputPanel.Children.Add(Named(new CheckBox { Content = "Verify the result (playable, same duration)" }, "VerifyBox"));

        // Advanced
        var advancedPanel = new StackPanel { Classes = { "options" }, Spacing = 2 };
        options.Children.Add(new Expander { Header = "Advanced", Content = advancedPanel });

        var advancedGrid = FormGrid("Auto,Auto,Auto,Auto");
        advancedPanel.Children.Add(advancedGrid);

        advancedGrid.Children.Add(Field("Parallel files", 0));
        // Range 1–8 in steps of 1 with FormatString "0", so only whole numbers are shown. It is
        // left-aligned at a fixed width of 120 instead of stretching. The explicit margin matches
        // the form margins, because the form styles only target ComboBox and TextBox.
        advancedGrid.Children.Add(Tip(Place(Named(new NumericUpDown
        {
            Minimum = 1,
            Maximum = 8,
            Increment = 1,
            FormatString = "0",
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 120,
            Margin = new Thickness(0, 2, 0, 2),
        }, "JobsBox"), 0, 1), "ffmpeg already uses all CPU cores, so 1 is usually fastest. 2–3 can help with GPU encoding or many small files."));
        advancedGrid.Children.Add(Field("Extensions", 1));
        // Wrapping lets a long extension list grow its Auto row taller instead of scrolling
        // sideways.
        advancedGrid.Children.Add(Place(Named(new TextBox { TextWrapping = TextWrapping.Wrap }, "ExtensionsBox"), 1, 1));
        advancedGrid.Children.Add(Field("Exclude", 2));
        advancedGrid.Children.Add(Place(Named(new TextBox { PlaceholderText = "e.g. Samples; *trailer*; Extras/*" }, "ExcludeBox"), 2, 1));
        advancedGrid.Children.Add(Field("Extra ffmpeg", 3));
        advancedGrid.Children.Add(Place(Named(new TextBox { PlaceholderText = "output arguments, e.g. -tune film" }, "ExtraArgsBox"), 3, 1));

        advancedPanel.Children.Add(Named(new CheckBox { Content = "Deinterlace TV recordings / DVDs" }, "DeinterlaceBox"));
        advancedPanel.Children.Add(Named(new CheckBox { Content = "Convert HDR to SDR for H.264" }, "ToneMapBox"));
        advancedPanel.Children.Add(Named(new CheckBox { Content = "Use the CPU when the GPU encoder fails" }, "FallbackBox"));
        advancedPanel.Children.Add(Named(new CheckBox { Content = "Low priority (computer stays responsive)" }, "LowPriorityBox"));
        advancedPanel.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Text = "FFMPEG",
            Margin = new Thickness(0, 8, 0, 4),
        });

        // Same shape as the source row: a star path box and two auto buttons in columns 1 and 2.
        var ffmpegGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        advancedPanel.Children.Add(ffmpegGrid);
        ffmpegGrid.Children.Add(Tip(Named(new TextBox { PlaceholderText = "(automatic)" }, "FFmpegPathBox"),
            "ffmpeg executable or the folder that contains ffmpeg and ffprobe"));
        ffmpegGrid.Children.Add(Place(Named(new Button
        {
            Content = "…",
            Margin = new Thickness(4, 0, 0, 0),
        }, "FFmpegBrowseButton"), 0, 1));
        ffmpegGrid.Children.Add(Tip(Place(Named(new Button
        {
            Content = "Test GPU",
            Margin = new Thickness(4, 0, 0, 0),
        }, "FFmpegDetectButton"), 0, 2), "Test which hardware encoders work on this computer"));

        // Sits in the 6-wide column 1 and resizes the columns on either side, options and queue.
        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        // ---------------------------------------------------------- Queue side

        var queuePanel = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        // Rows: action bar, summary banner, filter row, then the star row for the grid. Auto rows
        // whose content is hidden collapse to zero height.
        Grid.SetColumn(queuePanel, 2);
        mainGrid.Children.Add(queuePanel);

        // A WrapPanel, so the buttons move to a second line when the column is narrow; each item's
        // bottom margin of 4 keeps wrapped lines apart.
        var actionBar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6),
        };
        Grid.SetRow(actionBar, 0);
        queuePanel.Children.Add(actionBar);

        actionBar.Children.Add(Tip(Named(new Button
        {
            Classes = { "accent" },
            Content = "▶  Start converting",
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 0, 6, 4),
        }, "StartButton"), "Convert all selected files (Ctrl+Enter)"));
        // Pause and Stop start disabled, while Start is enabled from the outset.
        actionBar.Children.Add(Named(new Button
        {
            Content = "⏸  Pause",
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 6, 4),
            IsEnabled = false,
        }, "PauseButton"));
        actionBar.Children.Add(Tip(Named(new Button
        {
            Content = "■  Stop",
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 16, 4),
            IsEnabled = false,
        }, "StopButton"), "Stop converting (the file being converted is discarded; finished files are kept)"));
        // A ToggleButton, so it stays checked after a click until clicked again.
        actionBar.Children.Add(Tip(Named(new ToggleButton
        {
            Content = "👁  Watch folder",
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 16, 4),
        }, "WatchToggle"), "Keep running and automatically convert new videos that appear in the folder (e.g. a download folder)"));
        actionBar.Children.Add(new TextBlock
        {
            Text = "When done:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 4),
        });
        actionBar.Children.Add(Named(new ComboBox
        {
            Width = 150,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
        }, "WhenDoneBox"));

        var summaryBanner = Named(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            IsVisible = false,
        }, "SummaryBanner");
        // Starts hidden, so row 1 collapses to nothing; no background is set on it here.
        Grid.SetRow(summaryBanner, 1);
        summaryBanner.Child = Named(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        }, "SummaryText");
        queuePanel.Children.Add(summaryBanner);

        // Columns: filter combo, search box, an empty star column that pushes the list toolbar to
        // the right edge, then the toolbar.
        var filterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        Grid.SetRow(filterGrid, 2);
        queuePanel.Children.Add(filterGrid);

        filterGrid.Children.Add(Named(new ComboBox
        {
            Width = 190,
            VerticalAlignment = VerticalAlignment.Center,
        }, "FilterBox"));
        filterGrid.Children.Add(Place(Named(new TextBox
        {
            Width = 200,
            Margin = new Thickness(6, 0, 0, 0),
            PlaceholderText = "Filter by name…",
        }, "SearchBox"), 0, 1));

        var listBar = new StackPanel
        {
            Classes = { "bar" },
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        // Its "bar" class gives every button in it the shared padding style.
        Grid.SetColumn(listBar, 3);
        filterGrid.Children.Add(listBar);

        listBar.Children.Add(Named(new Button { Content = "Select all", FontSize = 12 }, "SelectAllButton"));
        listBar.Children.Add(Named(new Button { Content = "Select none", FontSize = 12 }, "SelectNoneButton"));
        listBar.Children.Add(Named(new Button { Content = "Retry failed", FontSize = 12 }, "RetryButton"));
        listBar.Children.Add(Tip(Named(new Button { Content = "Remove", FontSize = 12 }, "RemoveButton"),
            "Remove the selected rows from the list (Delete)"));
        listBar.Children.Add(Named(new Button { Content = "Clear finished", FontSize = 12 }, "ClearButton"));
        listBar.Children.Add(Named(new Button { Content = "Export report…", FontSize = 12 }, "ExportButton"));

        // Read-only with Extended selection, so several rows can be selected with Ctrl and Shift.
        // Columns can be reordered, resized and sorted unless a column turns that off.
        var queueGrid = Named(new DataGrid
        {
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserReorderColumns = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 28,
            BorderThickness = new Thickness(1),
        }, "QueueGrid");
        Grid.SetRow(queueGrid, 3);
        queueGrid.Bind(TemplatedControl.BorderBrushProperty, queueGrid.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
        queuePanel.Children.Add(queueGrid);

        // Fixed at 34 wide, with no header text, and neither sortable nor resizable; its cells
        // come from ConvertToggleFactory.
        queueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(34),
            CanUserSort = false,
            CanUserResize = false,
            CellTemplate = new ConvertToggleFactory(),
        });
        // Star columns share what the fixed ones leave. The fixed widths total 34+80+72+190+130 =
        // 506; with 648 pixels left, the 2, 1.4 and 2 star columns get 240, 168 and 240, each
        // above its MinWidth. SortMemberPath names the member the grid sorts by.
        queueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "File",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 200,
            SortMemberPath = "FileName",
            CellTemplate = new FileNameCellFactory(),
        });
        // ReflectionBinding looks the property up by name on the row object at run time, so a
        // misspelled name is not caught when compiling. Sorting uses the SortSize member rather
        // than the displayed SizeText.
        queueGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Size",
            Width = new DataGridLength(80),
            Binding = new ReflectionBinding("SizeText"),
            SortMemberPath = "SortSize",
        });
        // Shows DurationText but sorts by SortDuration, following the same pattern as Size.
        queueGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Length",
            Width = new DataGridLength(72),
            Binding = new ReflectionBinding("DurationText"),
            SortMemberPath = "SortDuration",
        });
        queueGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Current format",
            Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
            MinWidth = 150,
            Binding = new ReflectionBinding("SourceText"),
            SortMemberPath = "SourceText",
        });
        // Each cell is built through CellTemplate by CellBuilders.BuildPlanTextBlock with the
        // service provider, while sorting still goes by PlanText.
        queueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "What happens",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 160,
            SortMemberPath = "PlanText",
            CellTemplate = CellTemplate(CellBuilders.BuildPlanTextBlock),
        });
        // Cells come from CellBuilders.BuildStatusGrid, and the column sorts by the Status member.
        queueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            Width = new DataGridLength(190),
            SortMemberPath = "Status",
            CellTemplate = CellTemplate(CellBuilders.BuildStatusGrid),
        });
        queueGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Result",
            Width = new DataGridLength(130),
            Binding = new ReflectionBinding("OutputText"),
            SortMemberPath = "OutputText",
        });

        // Shares row 3 with the grid and, being added after it, is drawn on top. It is centred and
        // capped at 560 wide so the wrapped text stays readable.
        var emptyHint = Named(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 560,
            Spacing = 8,
        }, "EmptyHint");
        Grid.SetRow(emptyHint, 3);
        queuePanel.Children.Add(emptyHint);

        emptyHint.Children.Add(new TextBlock
        {
            Text = "🎬",
            FontSize = 42,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.6,
        });
        emptyHint.Children.Add(new TextBlock
        {
            Opacity = 0.6,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Text = "Drop a folder with videos onto this window",
        });
        emptyHint.Children.Add(new TextBlock
        {
            Opacity = 0.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "All videos are listed here with their current format and what will happen to them. Untick files you want to skip, then press Start.",
        });

        // Attaching and completing the scope come last. Complete marks the scope as fully
        // populated, so every Named call has to happen before it.
        NameScope.SetNameScope(window, names);
        names.Complete();
    }
}
