/*
 * The main window builds its whole interface in code: a toolbar row, a content area that stacks a
 * home panel over an archive entry list, and a status bar. Archives come from the open dialog, a
 * dropped file or the path given at construction, and each of these goes through LoadArchiveAsync.
 * That method lists entries off the UI thread, then replaces the home panel with the list. The
 * loaded path is kept in _archivePath so that extraction can reuse it. Extract and compress
 * commands do no work here; they pass a command array to a modal OperationWindow.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using XZip.Abstractions;
using XZip.Core;
using XZip.Shell.Diagnostics;

namespace XZip.Shell;

internal sealed class MainWindow : Window
{
    /// <summary>
    /// Each brush is created once and frozen by MakeBrush. Some are internal so other windows can
    /// share the same dark palette.
    /// </summary>
    private static readonly Brush WindowBrush = MakeBrush("#0A0B0E");
    internal static readonly Brush CanvasBrush = MakeBrush("#090A0D");
    private static readonly Brush SurfaceBrush = MakeBrush("#141822");
    private static readonly Brush RaisedBrush = MakeBrush("#181C26");
    internal static readonly Brush ControlBrush = MakeBrush("#1E293B");
    /// <summary>
    /// The colour is in #AARRGGBB form, so this is white at alpha 0x26 (about 15%), a faint border
    /// over the dark surfaces.
    /// </summary>
    internal static readonly Brush SubtleBorderBrush = MakeBrush("#26FFFFFF");
    internal static readonly Brush PrimaryBrush = MakeBrush("#F1F5F9");
    internal static readonly Brush SecondaryBrush = MakeBrush("#CBD5E1");
    internal static readonly Brush MutedBrush = MakeBrush("#94A3B8");
    /// <summary>
    /// Static initializers run in textual order, and MakeButtonStyle reads ControlBrush,
    /// SecondaryBrush, SubtleBorderBrush and PrimaryBrush. Those fields must stay declared above
    /// this one, or the style would capture null brushes.
    /// </summary>
    private static readonly Style CommandButtonStyle = MakeButtonStyle();
    /// <summary>
    /// The list starts hidden. It becomes visible only after LoadArchiveAsync has listed an
    /// archive.
    /// </summary>
    private readonly ListView _entries = new()
    {
        Background = CanvasBrush,
        Foreground = SecondaryBrush,
        BorderThickness = new Thickness(0)
    };
    /// <summary>
    /// After a successful load this label shows the full archive path. CharacterEllipsis trims a
    /// path that is wider than the toolbar column.
    /// </summary>
    private readonly TextBlock _archiveLabel = new()
    {
        Text = "ZIP 파일을 열거나 창으로 끌어 놓으세요",
        Foreground = MutedBrush,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock _status = new() { Text = "준비", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Both _entries and _home sit in this grid's single cell. The child added later draws on top.
    /// </summary>
    private readonly Grid _contentHost = new();
    private readonly Grid _home;
    private readonly string? _initialArchivePath;
    /// <summary>
    /// This stays null until a listing succeeds. ExtractArchive uses it to skip asking for an
    /// archive.
    /// </summary>
    private string? _archivePath;
    private readonly XZipDiagnostics _diagnostics;
    private readonly EscapeHoldBehavior _escapeHold;

    internal MainWindow(XZipDiagnostics diagnostics, string? initialArchivePath = null)
    {
        _diagnostics = diagnostics;
        _escapeHold = new EscapeHoldBehavior(this);
        _initialArchivePath = initialArchivePath;
        _home = BuildHome();
        Title = "XZip";
        Icon = AppIcon.Image;
        Width = 980;
        Height = 680;
        MinWidth = 720;
        MinHeight = 480;
        Background = WindowBrush;
        Foreground = PrimaryBrush;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI, Malgun Gothic");
        FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AllowDrop = true;
        // Startup dialogs and the initial archive load are deferred to Loaded. At that point the
        // window is shown and can act as their owner.
        Drop += OnDrop;
        Loaded += OnLoaded;

        // The three rows are a fixed 36-pixel toolbar, a content area that takes all remaining
        // height, and a fixed 24-pixel status bar.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
        Content = root;

        var toolbar = BuildToolbar();
        root.Children.Add(toolbar);

        _entries.View = BuildEntryView();
        _entries.ItemContainerStyle = MakeListItemStyle();
        _entries.Resources[typeof(GridViewColumnHeader)] = MakeHeaderStyle();
        // The list is Hidden rather than Collapsed, so it keeps its layout while the home panel
        // covers it.
        _entries.Visibility = Visibility.Hidden;
        _contentHost.Children.Add(_entries);
        // _home is added after _entries so it draws above the list until LoadArchiveAsync
        // collapses it.
        _contentHost.Children.Add(_home);

        var host = new Border
        {
            Background = CanvasBrush,
            BorderBrush = SubtleBorderBrush,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Child = _contentHost
        };
        Grid.SetRow(host, 1);
        root.Children.Add(host);

        var status = new Border
        {
            Background = RaisedBrush,
            Padding = new Thickness(6, 0, 6, 0),
            Child = _status
        };
        Grid.SetRow(status, 2);
        root.Children.Add(status);
    }

    /// <summary>
    /// Builds the start screen: a centred 600-pixel column with a title, a subtitle and six command
    /// tiles in a 3×2 grid. Four of the tiles use the same handlers as the toolbar buttons.
    /// </summary>
    private Grid BuildHome()
    {
        var layer = new Grid { Background = CanvasBrush };
        var panel = new StackPanel { Width = 600, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var title = new TextBlock { Text = "XZip", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = PrimaryBrush, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        var description = new TextBlock { Text = "빠르고 안전하게 압축 파일을 만들고 풀어보세요", FontSize = 13, Foreground = MutedBrush, Margin = new Thickness(0, 4, 0, 12), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        panel.Children.Add(title);
        panel.Children.Add(description);
        var grid = new UniformGrid { Columns = 3, Rows = 2 };
        grid.Children.Add(MakeHomeButton("새 압축", "여러 파일 선택", CompressFiles));
        grid.Children.Add(MakeHomeButton("압축 파일 열기", "ZIP 내용 보기", OpenArchive));
        grid.Children.Add(MakeHomeButton("압축 풀기", "ZIP을 폴더에 해제", ExtractArchive));
        grid.Children.Add(MakeHomeButton("폴더 압축", "폴더 전체를 ZIP으로", CompressFolder));
        // This tile gets a null handler, so it only describes drag and drop. MakeHomeButton makes
        // it unclickable and dims it.
        grid.Children.Add(MakeHomeButton("파일 끌어놓기", "ZIP 파일을 창에 놓기", null));
        grid.Children.Add(MakeHomeButton("탐색기 메뉴", "우클릭 기능 설정", ConfigureShell));
        panel.Children.Add(grid);

        var capability = new TextBlock { Text = "현재 지원: ZIP / ZIP64", FontSize = 12, Foreground = MakeBrush("#64748B"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        panel.Children.Add(capability);
        layer.Children.Add(panel);
        return layer;
    }

    /// <summary>
    /// Builds a 64-pixel tile with a title and a description. With a handler, the handler is wired
    /// to Click. With null, the tile ignores hit testing and is drawn at 0.72 opacity.
    /// </summary>
    private static Button MakeHomeButton(string title, string description, RoutedEventHandler? handler)
    {
        var content = new StackPanel { Margin = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = PrimaryBrush, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
        content.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
        var button = new Button
        {
            Content = content,
            Style = CommandButtonStyle,
            Height = 64,
            Margin = new Thickness(2),
            Padding = new Thickness(2),
            Background = SurfaceBrush,
            BorderBrush = SubtleBorderBrush,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (handler is not null)
        {
            button.Click += handler;
        }
        else
        {
            button.IsHitTestVisible = false;
            button.Opacity = 0.72;
        }
        return button;
    }

    /// <summary>
    /// The command buttons take an Auto column. The archive label takes the star column, so it gets
    /// whatever width is left and can trim.
    /// </summary>
    private Border BuildToolbar()
    {
        var grid = new Grid { Margin = new Thickness(4, 0, 4, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var commands = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        commands.Children.Add(MakeButton("파일 열기", OpenArchive));
        commands.Children.Add(MakeButton("압축 풀기", ExtractArchive));
        commands.Children.Add(MakeButton("파일 압축", CompressFiles));
        commands.Children.Add(MakeButton("폴더 압축", CompressFolder));
        commands.Children.Add(MakeButton("설정", ConfigureShell));
        commands.Children.Add(MakeButton("의견 보내기...", SendFeedback));
        grid.Children.Add(commands);

        _archiveLabel.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_archiveLabel, 1);
        grid.Children.Add(_archiveLabel);
        return new Border { Background = RaisedBrush, Child = grid };
    }

    /// <summary>
    /// Each column binds to an ArchiveEntryInfo property through nameof, so a property rename
    /// follows into the bindings. Values are shown unformatted.
    /// </summary>
    private static GridView BuildEntryView()
    {
        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "이름", DisplayMemberBinding = new Binding(nameof(ArchiveEntryInfo.Name)), Width = 500 });
        view.Columns.Add(new GridViewColumn { Header = "원본 크기", DisplayMemberBinding = new Binding(nameof(ArchiveEntryInfo.Length)), Width = 120 });
        view.Columns.Add(new GridViewColumn { Header = "압축 크기", DisplayMemberBinding = new Binding(nameof(ArchiveEntryInfo.CompressedLength)), Width = 120 });
        view.Columns.Add(new GridViewColumn { Header = "수정 날짜", DisplayMemberBinding = new Binding(nameof(ArchiveEntryInfo.LastWriteTime)), Width = 180 });
        return view;
    }

    /// <summary>
    /// Shared toolbar button factory with the common style. It is internal so other windows can
    /// build matching buttons.
    /// </summary>
    internal static Button MakeButton(string text, RoutedEventHandler handler)
    {
        var button = new Button
        {
            Content = text,
            Style = CommandButtonStyle,
            Margin = new Thickness(0, 0, 2, 0),
            MinWidth = 68,
            Height = 28,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Replaces the default button template with a rounded Border around a ContentPresenter. The
    /// Border binds Background and BorderBrush to the button itself, so the hover and press
    /// triggers below repaint it. The style is sealed because one instance is shared by every
    /// button.
    /// </summary>
    private static Style MakeButtonStyle()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Control.Background)) { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(Control.BorderBrush)) { RelativeSource = RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Button.Content)) { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(content);
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, ControlBrush));
        style.Setters.Add(new Setter(Control.ForegroundProperty, SecondaryBrush));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, SubtleBorderBrush));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        // When both triggers are true, the later press trigger wins on Background. Pressing while
        // hovering therefore shows the darker press colour, and the foreground stays bright from
        // the hover trigger.
        style.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, MakeBrush("#28364C")), new Setter(Control.ForegroundProperty, PrimaryBrush) } });
        style.Triggers.Add(new Trigger { Property = ButtonBase.IsPressedProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, MakeBrush("#33445E")) } });
        style.Seal();
        return style;
    }

    /// <summary>
    /// The selection trigger comes after the hover trigger, so a selected row keeps ControlBrush
    /// while the mouse is over it.
    /// </summary>
    private static Style MakeListItemStyle()
    {
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, SecondaryBrush));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, SurfaceBrush) } });
        style.Triggers.Add(new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, ControlBrush), new Setter(Control.ForegroundProperty, PrimaryBrush) } });
        return style;
    }

    /// <summary>
    /// Applied through the list's resources, keyed by the header type, so it acts as the implicit
    /// style for every column header.
    /// </summary>
    private static Style MakeHeaderStyle()
    {
        var style = new Style(typeof(GridViewColumnHeader));
        style.Setters.Add(new Setter(Control.BackgroundProperty, SurfaceBrush));
        style.Setters.Add(new Setter(Control.ForegroundProperty, MutedBrush));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, SubtleBorderBrush));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 3, 4, 3)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        return style;
    }

    /// <summary>
    /// The smaller windows share this title, icon and dark look, and fit their height to their
    /// content.
    /// </summary>
    internal static void StyleDialog(Window window, double width)
    {
        window.Title = "XZip";
        window.Icon = AppIcon.Image;
        window.Width = width;
        // Width is fixed by the caller, height follows the content, and NoResize stops the user
        // from changing either.
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.Background = WindowBrush;
        window.Foreground = PrimaryBrush;
    }

    private static SolidColorBrush MakeBrush(string color)
    {
        // ColorConverter accepts the #RRGGBB and #AARRGGBB strings used above. Freezing makes the
        // brush immutable, so the static instances can be shared by every element.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// This is an async void handler, as event handlers are. ConfigureAwait(true) resumes on the UI
    /// thread, where LoadArchiveAsync updates controls.
    /// </summary>
    private async void OpenArchive(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "ZIP 압축 파일 (*.zip)|*.zip|모든 파일 (*.*)|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true)
        {
            await LoadArchiveAsync(dialog.FileName).ConfigureAwait(true);
        }
    }

    private void ExtractArchive(object sender, RoutedEventArgs e)
    {
        // An archive that is already open is reused. Otherwise the user picks one, and cancelling
        // either dialog returns without starting anything.
        var archive = _archivePath;
        if (archive is null)
        {
            var archiveDialog = new OpenFileDialog
            {
                Title = "압축을 풀 ZIP 파일 선택",
                Filter = "ZIP 압축 파일 (*.zip)|*.zip",
                CheckFileExists = true
            };
            if (archiveDialog.ShowDialog(this) != true)
            {
                return;
            }
            archive = archiveDialog.FileName;
        }

        var folderDialog = new OpenFolderDialog { Title = "압축을 풀 폴더 선택", Multiselect = false };
        if (folderDialog.ShowDialog(this) == true)
        {
            // The command is ["extract", archive path, target folder]. The modal window blocks
            // this one until the operation window closes.
            new OperationWindow(["extract", archive, folderDialog.FolderName]) { Owner = this }.ShowDialog();
        }
    }

    private void CompressFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "압축할 파일 선택",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            // The command is "compress" followed by every selected path, for example ["compress",
            // "a.txt", "b.txt"] for two files.
            string[] command = ["compress", .. dialog.FileNames];
            new OperationWindow(command) { Owner = this }.ShowDialog();
        }
    }

    private void CompressFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "압축할 폴더 선택", Multiselect = false };
        if (dialog.ShowDialog(this) == true)
        {
            // A folder uses the same "compress" verb with its single path as the only argument.
            new OperationWindow(["compress", dialog.FolderName]) { Owner = this }.ShowDialog();
        }
    }

    internal static void ConfigureShell(object sender, RoutedEventArgs e)
    {
        // The two prompts run one after the other. This method is static and internal so other
        // windows can attach it as a handler.
        RegistrationPrompts.ShowShellMenuPrompt();
        RegistrationPrompts.ShowContextMenuStylePrompt();
    }

    private void SendFeedback(object sender, RoutedEventArgs e)
    { new FeedbackWindow(this, _diagnostics.RotateForUpload(), false).ShowDialog(); }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is considered, and only if its extension is .zip in any case
        // (for example "A.ZIP"). Other drops are ignored without a message.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
            paths.Length > 0 &&
            Path.GetExtension(paths[0]).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            await LoadArchiveAsync(paths[0]).ConfigureAwait(true);
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each window is modal, so the first-run window, then the feedback window for a leftover
        // critical log, then the initial archive load happen strictly in order.
        if (FirstRunSettings.ShouldShow) { new FirstRunWindow(this).ShowDialog(); }
        if (File.Exists(XZipDiagnostics.CriticalLogPath)) { new FeedbackWindow(this, _diagnostics.CurrentLogPath, true).ShowDialog(); }
        if (_initialArchivePath is not null)
        {
            await LoadArchiveAsync(_initialArchivePath).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The listing runs on the thread pool. The window state changes only after it succeeds, so a
    /// failed open leaves the previous list, label and _archivePath as they were.
    /// </summary>
    private async Task LoadArchiveAsync(string path)
    {
        _status.Text = "목록을 읽는 중...";
        try
        {
            var entries = await Task.Run(() => ZipArchiveEngine.List(path)).ConfigureAwait(true);
            _archivePath = path;
            _archiveLabel.Text = path;
            _entries.ItemsSource = entries;
            _home.Visibility = Visibility.Collapsed;
            _entries.Visibility = Visibility.Visible;
            // N0 formats with the current culture's group separators, for example 1234 entries
            // shown as 1,234 under en-US.
            _status.Text = $"항목 {entries.Count:N0}개";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _status.Text = "열기 실패";
            NativeDialog.ShowError(ex.Message);
        }
    }
}
