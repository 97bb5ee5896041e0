/*
 * Builds the post-capture editing window entirely in code: a toolbar of tool, color, size and
 * option controls sits above a scrollable EditorCanvas, with a text box laid over the canvas for
 * typing and a status bar below. Control events write their values into the shared EditorModel.
 * The model's Changed event and the canvas's InteractionEnded event call SyncToolbar, which pushes
 * model state back into the controls while _syncing is set, so the control events this triggers do
 * not write back. Typed text is staged in _textPosition and _textTemplate, and CommitPendingText
 * turns it into an annotation before tool switches, undo, copy, save and closing. Closing a dirty
 * model asks whether to save unless DiscardChangesOnClose is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapBar.Win.UI;
using SnapBar.Core;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace SnapBar.Win.Editor;

/// <summary>
/// The post-capture editor window. Opened by the coordinator after a capture;
/// edits commit when the window closes (or the user hits Save).
/// </summary>
public sealed class EditorWindow : System.Windows.Window
{
    /// <summary>
    /// Colors shown first in the color popup. Each is a six-digit RGB hex string without '#', the
    /// same form as the model's ColorHex. SwatchGrid compares these strings with ==, so a swatch is
    /// highlighted only when its text matches the current color exactly, including letter case.
    /// </summary>
    private static readonly string[] DefaultPalette = new[]
    {
        "000000", "FFFFFF", "8E8E93", "A2845E", "FF3B30", "FF9500", "FFCC00",
        "34C759", "00C7BE", "30B0C7", "007AFF", "5856D6", "AF52DE", "FF2D55",
    };

    /// <summary>
    /// The drawing tools that share one dropdown in compact mode. The strip and the chooser list
    /// follow this order. SyncToolbar checks membership here to decide whether the dropdown shows
    /// the current tool with the checked look or falls back to Pen.
    /// </summary>
    private static readonly EditorTool[] DrawGroup =
        { EditorTool.Pen, EditorTool.Highlighter, EditorTool.Line, EditorTool.Arrow, EditorTool.Rectangle, EditorTool.Ellipse };

    // Tool buttons: glyph, whether the glyph is an MDL2 one, and the tooltip.
    private static readonly (EditorTool Tool, string Glyph, bool Mdl2, string Tip)[] ToolDefs =
    {
        (EditorTool.Select, "\uE7C9", true, "Select — drag to move/resize, double-click a line for a vertex"),
        (EditorTool.Pen, "\uE70F", true, "Pencil"),
        (EditorTool.Highlighter, "\uE7E6", true, "Highlighter"),
        (EditorTool.Line, "╱", false, "Line"),
        (EditorTool.Arrow, "\uE72A", true, "Arrow"),
        (EditorTool.Rectangle, "\uE739", true, "Rectangle"),
        (EditorTool.Ellipse, "\uEA3A", true, "Ellipse"),
        (EditorTool.Stamp, "\uE8A9", true, "Icon stamp — pick the icon from the dropdown"),
        (EditorTool.Blur, "▒", false, "Blur"),
        (EditorTool.Text, "\uE8D2", true, "Text"),
        (EditorTool.Crop, "\uE7A8", true, "Crop"),
    };

    /// <summary>MDL2 glyph code points for the toolbar buttons.</summary>
    private static class Mdl2
    {
        /// <summary>
        /// Plain int code points, turned into strings by GlyphChar when a button is built.
        /// ChevronDown is the small arrow appended to both dropdown buttons.
        /// </summary>
        public const int Select = 0xE7C9, Paste = 0xE77F, ExpandCanvas = 0xE740,
            ZoomOut = 0xE71F, ZoomIn = 0xE8A3, Undo = 0xE7A7, Redo = 0xE7A6,
            Delete = 0xE74D, Copy = 0xE8C8, Save = 0xE74E, Check = 0xE73E,
            ChevronDown = 0xE70D;
    }

    /// <summary>
    /// ConvertFromUtf32 returns a string rather than a char, so the result can be assigned straight
    /// to TextBlock.Text. It throws for values in the surrogate range.
    /// </summary>
    private static string GlyphChar(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>Toolbar icon content: an MDL2 glyph (ToolbarGlyph style) by default,
    /// otherwise a plain centered 14pt character.</summary>
    private static TextBlock Glyph(int codePoint, bool mdl2 = true) =>
        Glyph(GlyphChar(codePoint), mdl2);
    /// <summary>
    /// Caption overload that reuses the string version, so int and string callers get identical
    /// layout.
    /// </summary>
    private static object GlyphContent(int codePoint, string caption) =>
        GlyphContent(GlyphChar(codePoint), caption);

    /// <summary>
    /// MDL2 glyphs take the ToolbarGlyph style, which is looked up from application resources on
    /// every call. Plain characters such as the line and blur symbols get a fixed 14pt size and
    /// centering instead, because that style is not applied to them.
    /// </summary>
    private static TextBlock Glyph(string glyph, bool mdl2 = true)
    {
        var block = new TextBlock { Text = glyph };
        if (mdl2)
        {
            block.Style = (Style)System.Windows.Application.Current.Resources["ToolbarGlyph"];
        }
        else
        {
            block.FontSize = 14;
            block.VerticalAlignment = VerticalAlignment.Center;
            block.TextAlignment = TextAlignment.Center;
        }
        return block;
    }

    /// <summary>
    /// With no caption, returns the bare glyph TextBlock. With a caption, returns a horizontal
    /// panel that puts the text 5 units to the right of the glyph. The return type is object
    /// because the result is only ever used as button Content.
    /// </summary>
    private static object GlyphContent(string glyph, string caption = null, bool mdl2 = true)
    {
        if (caption == null)
        {
            return Glyph(glyph, mdl2);
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(Glyph(glyph, mdl2));
        panel.Children.Add(new TextBlock
        {
            Text = caption,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }

    /// <summary>
    /// Read from Application resources on each access, so every button picks up whatever the
    /// ToolbarButton resource holds at the moment it is built.
    /// </summary>
    private static Style ToolbarButtonStyle =>
        (Style)System.Windows.Application.Current.Resources["ToolbarButton"];

    /// <summary>
    /// Only way to open the editor, because the constructor is private. history is optional and
    /// goes straight to EditorModel as the starting annotations. Activate is called after Show to
    /// bring the new window to the front.
    /// </summary>
    public static void Show(BitmapSource image, System.Collections.Generic.List<Annotation> history = null)
    {
        var window = new EditorWindow(image, history);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Shared state that every toolbar handler reads and writes. It is created before the canvas,
    /// which needs it.
    /// </summary>
    private readonly EditorModel _model;
    private readonly EditorCanvas _canvas;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _textBox;
    /// <summary>
    /// One toggle per tool, filled by MakeToolButton. SyncToolbar walks this dictionary to set
    /// which toggle is checked. The draw dropdown's items are not in it.
    /// </summary>
    private readonly Dictionary<EditorTool, ToggleButton> _toolButtons = new();
    /// <summary>
    /// Image-space position of the open text box. It is non-null only while typing, and
    /// RepositionTextBox converts it to screen space.
    /// </summary>
    private PointD? _textPosition;     // canvas coords being typed
    /// <summary>
    /// When non-null, the pending text replaces this existing annotation instead of adding a new
    /// one.
    /// </summary>
    private Annotation _textTemplate;  // existing text being edited
    /// <summary>
    /// Set for the whole of SyncToolbar. Handlers check it so that values pushed into controls are
    /// not written back into the model or the selection.
    /// </summary>
    private bool _syncing;              // suppress feedback while loading the model into the UI

    // Responsive toolbar: when the window is not maximized the individual tool buttons collapse
    // into dropdowns so the toolbar never overflows.
    private StackPanel _toolbar;
    /// <summary>
    /// The strip and _drawToolDropdown hold the same draw tools; ApplyToolDensity shows exactly one
    /// of them at a time.
    /// </summary>
    private StackPanel _drawToolStrip;
    private Button _drawToolDropdown;
    private Popup _drawToolPopup;
    /// <summary>
    /// Zoom counterpart of the draw pair. SetZoom keeps _zoomLabel and _zoomDropdownLabel showing
    /// the same text.
    /// </summary>
    private StackPanel _zoomStrip;
    private Button _zoomDropdown;
    private Popup _zoomPopup;
    private TextBlock _zoomDropdownLabel;

    private Border _colorSwatch;
    /// <summary>
    /// The popup's Child is rebuilt on every open, so the highlighted swatch and the recent row
    /// reflect the current model.
    /// </summary>
    private Popup _colorPopup;
    private Slider _widthSlider;
    private TextBox _widthBox;
    private Slider _headSlider;
    private StackPanel _headPanel;
    private CheckBox _fillCheck;
    private ComboBox _stampCombo;
    private CheckBox _namesCheck;
    private StackPanel _stampPanel;
    /// <summary>
    /// Visible only while the Stamp tool is active with the NumberCircle stamp type.
    /// </summary>
    private StackPanel _dotPanel;
    private CheckBox _hollowCheck;
    private TextBox _numberBox;
    private TextBlock _zoomLabel;
    private Button _undoButton;
    private Button _redoButton;
    /// <summary>
    /// Shown only in Select mode when at least one element is selected.
    /// </summary>
    private StackPanel _selectionPanel;
    private CheckBox _selFillCheck;
    private CheckBox _selNameCheck;
    private ComboBox _selLabelCombo;
    private Button _deleteButton;
    private Button _flattenButton;
    private Button _copyButton;
    /// <summary>
    /// Content is rebuilt on each open, so the four margin fields start at 0 every time.
    /// </summary>
    private Popup _canvasPopup;

    /// <summary>
    /// Construction order matters: the model must exist before the canvas that wraps it, and
    /// BuildToolbar must run before SyncToolbar, because the sync writes into the fields
    /// BuildToolbar assigns.
    /// </summary>
    private EditorWindow(BitmapSource image, System.Collections.Generic.List<Annotation> annotations)
    {
        // Runs before the model and canvas are created.
        AnnotationRenderer.InstallTextMeasurer();
        _model = new EditorModel(image, annotations);
        _canvas = new EditorCanvas(_model);
        Title = "Edit Screenshot";
        Icon = AppIcons.Window;
        // SizeWindowToImage also floors the width at 900. When 80% of the work area is narrower
        // than that, MinWidth still keeps the window at least 900 wide.
        MinWidth = 900;
        MinHeight = 420;
        SizeWindowToImage(image);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Overlay editor for text annotations. It shares the canvas's Grid cell and is anchored
        // top-left, so RepositionTextBox can place it through its Margin alone. It stays collapsed
        // until BeginTextEdit shows it.
        _textBox = new TextBox
        {
            Width = 260,
            MaxLines = 10,
            MinLines = 1,
            AcceptsReturn = true,
            FontSize = 16,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Text — Shift+Enter for new line",
        };
        // PreviewKeyDown runs before the TextBox processes the key, so a plain Enter commits
        // instead of inserting a newline, while Shift+Enter falls through to AcceptsReturn. Escape
        // empties the text before committing, so CommitPendingText sees blank text and only closes
        // the box. An edited annotation therefore stays as it was.
        _textBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                CommitPendingText();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _textBox.Text = "";
                CommitPendingText();
                e.Handled = true;
            }
        };

        // Both children sit in the same cell. The canvas is added first, so the text box draws
        // above it.
        var stack = new Grid();
        stack.Children.Add(_canvas);
        stack.Children.Add(_textBox);

        // The scroll viewer does not take keyboard focus.
        _scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        // Keep the canvas sized to the true viewport.
        _scroll.ScrollChanged += (_, _) =>
        {
            // ScrollChanged also fires when the viewport size changes, and this handler acts only
            // then. It skips sub-pixel sizes seen before layout and sizes equal to the canvas's
            // current Viewport. For example, scrolling an unchanged 800×600 viewport returns early
            // without a Refresh.
            var viewport = new Size(_scroll.ViewportWidth, _scroll.ViewportHeight);
            if (viewport.Width < 1 || viewport.Height < 1 || viewport == _canvas.Viewport)
            {
                return;
            }
            _canvas.Viewport = viewport;
            _canvas.Refresh();
            // After the canvas takes the new viewport, an open text box is re-placed from the
            // canvas's mapping of its image position.
            RepositionTextBox();
        };

        // BuildToolbar runs inside this initializer, and that is where every toolbar control field
        // gets assigned.
        var toolbar = new Border
        {
            Background = (MediaBrush)Application.Current.Resources["ToolbarBackground"],
            BorderBrush = (MediaBrush)Application.Current.Resources["ToolbarBorder"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = BuildToolbar(),
        };
        // Top and bottom bars are docked first. _scroll is added last, so the DockPanel's default
        // LastChildFill gives it the remaining space.
        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        var status = BuildStatusBar(image);
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);
        dock.Children.Add(_scroll);
        Content = dock;

        // Double-clicking text or placing new text on the canvas arrives here. The end of a drag
        // or selection re-syncs the toolbar, and every model change redraws the canvas before
        // syncing.
        _canvas.TextEditRequested += BeginTextEdit;
        _canvas.InteractionEnded += SyncToolbar;
        _model.Changed += () => { _canvas.Refresh(); SyncToolbar(); };

        WireShortcuts();
        // The first sync happens after the events are wired and the shortcuts are bound, so the
        // controls open showing the model's starting tool, color, width and options.
        SyncToolbar();
        // Full strips when maximized, dropdowns otherwise.
        StateChanged += (_, _) => ApplyToolDensity();
        Loaded += (_, _) => { ApplyToolDensity(); _canvas.Refresh(); };
        DpiChanged += (_, _) => { _canvas.Refresh(); };
    }

    /// <summary>
    /// Bottom status bar: the image size in pixels on the left, the app version on the right.
    /// </summary>
    private static UIElement BuildStatusBar(BitmapSource image)
    {
        // Image size in physical pixels, taken straight from the bitmap, not from the zoomed view.
        var size = new TextBlock
        {
            Text = $"{image.PixelWidth} × {image.PixelHeight} px",
            Foreground = (MediaBrush)Application.Current.Resources["ToolbarForeground"],
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.8,
        };
        // Version string comes from AppInfo and is pinned to the right edge of the same grid cell.
        var version = new TextBlock
        {
            Text = "SnapshotBar " + AppInfo.Version,
            Foreground = (MediaBrush)Application.Current.Resources["ToolbarForeground"],
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.8,
        };
        // Both text blocks share one Grid cell. Their left and right alignment splits them across
        // the bar without column definitions.
        var grid = new Grid { Margin = new Thickness(10, 3, 10, 3) };
        grid.Children.Add(size);
        grid.Children.Add(version);
        return new Border
        {
            Background = (MediaBrush)Application.Current.Resources["ToolbarBackground"],
            BorderBrush = (MediaBrush)Application.Current.Resources["ToolbarBorder"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = grid,
        };
    }

    /// <summary>
    /// Fit the screenshot at 1:1 inside the working area (≤80%), editor chrome added.
    /// The PNG is at physical pixels, so compare against the monitor's DPI scale.
    /// </summary>
    private void SizeWindowToImage(BitmapSource image)
    {
        // Example: a 1920×1040 work area with a 2560×1440 image at 144 DPI gives a scale of 1.5
        // and caps of 1536×832. The width is 2560/1.5+40 ≈ 1747, which is above the 900 floor and
        // capped to 1536. The height is 1536/1.778+60 ≈ 924, capped to 832.
        var work = SystemParameters.WorkArea;
        var maxWidth = work.Width * 0.8;
        var maxHeight = work.Height * 0.8;
        // Math.Max(1, …) keeps a zero-height bitmap from dividing by zero.
        var aspect = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
        var scale = 1.0;
        // A Graphics object from the null window handle reads the desktop's DPI. Dividing DpiX by
        // 96 turns physical pixels into WPF device-independent units.
        using (var graphics = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero))
        {
            scale = graphics.DpiX / 96.0;
        }
        // The scale is floored at 0.5 so a bad DPI reading cannot more than double the width. The
        // +40 leaves room for vertical chrome, and the result is clamped between 900 and 80% of
        // the work area.
        var contentWidth = Math.Min(Math.Max(image.PixelWidth / Math.Max(scale, 0.5) + 40, 900), maxWidth);
        // The height follows the already-clamped width through the image aspect ratio, then adds
        // 60 for the toolbar and status bar before the 80% cap.
        var contentHeight = Math.Min(contentWidth / aspect + 60, maxHeight);
        Width = contentWidth;
        Height = contentHeight;
    }

    /// <summary>
    /// Caption used in the draw-tool chooser. Tools outside the draw group fall back to their enum
    /// name.
    /// </summary>
    private static string DrawToolLabel(EditorTool tool) => tool switch
    {
        EditorTool.Pen => "Draw",
        EditorTool.Highlighter => "Highlight",
        EditorTool.Line => "Line",
        EditorTool.Arrow => "Arrow",
        EditorTool.Rectangle => "Rectangle",
        EditorTool.Ellipse => "Ellipse",
        _ => tool.ToString(),
    };

    /// <summary>
    /// Linear search of ToolDefs. A tool that is not listed yields an empty glyph and tooltip,
    /// which makes a blank button rather than an error.
    /// </summary>
    private static (string Glyph, bool Mdl2, string Tip) ToolInfo(EditorTool tool)
    {
        foreach (var info in ToolDefs)
        {
            if (info.Tool == tool)
            {
                return (info.Glyph, info.Mdl2, info.Tip);
            }
        }
        return ("", true, "");
    }

    /// <summary>
    /// Registers the toggle under its tool, so each tool should be built through here once. A
    /// second call would replace the dictionary entry. Draw-group toggles come from the strip,
    /// while the dropdown's item buttons are plain Buttons and are not registered.
    /// </summary>
    private ToggleButton MakeToolButton(EditorTool tool)
    {
        var (glyph, mdl2, tip) = ToolInfo(tool);
        var button = new ToggleButton
        {
            Content = Glyph(glyph, mdl2),
            ToolTip = tip,
            Style = ToolbarButtonStyle,
            Margin = new Thickness(1, 0, 1, 0),
        };
        // IsChecked is set by SyncToolbar from _model.Tool, so the toggle's own flip on click is
        // not what keeps the checked state.
        button.Click += (_, _) => SelectTool(tool);
        _toolButtons[tool] = button;
        return button;
    }

    /// <summary>All six draw tools behind one dropdown: the button shows the current
    /// drawing tool, the chooser lists every drawing tool for an immediate pick.</summary>
    private Button BuildDrawDropdown()
    {
        // Starts collapsed because ApplyToolDensity decides whether it shows. The Pen content is
        // only a placeholder until SyncToolbar draws the current tool.
        var dropdownButton = new Button
        {
            Content = DrawDropdownContent(EditorTool.Pen),
            ToolTip = "Drawing tools",
            Style = ToolbarButtonStyle,
            Margin = new Thickness(1, 0, 1, 0),
            Visibility = Visibility.Collapsed,
        };

        var chooser = new StackPanel { Margin = new Thickness(4) };
        foreach (var tool in DrawGroup)
        {
            var (glyph, mdl2, tip) = ToolInfo(tool);
            var item = new Button
            {
                Content = GlyphContent(glyph, DrawToolLabel(tool), mdl2),
                ToolTip = tip,
                Style = ToolbarButtonStyle,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 1, 0, 1),
            };
            var captured = tool;
            // Each row selects its tool and closes the chooser right away.
            item.Click += (_, _) =>
            {
                SelectTool(captured);
                _drawToolPopup.IsOpen = false;
            };
            chooser.Children.Add(item);
        }

        // StaysOpen = false lets a click outside the chooser dismiss it.
        _drawToolPopup = new Popup
        {
            PlacementTarget = dropdownButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = System.Windows.SystemColors.WindowBrush,
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = chooser,
            },
        };
        // The dropdown button toggles its popup rather than only opening it.
        dropdownButton.Click += (_, _) => _drawToolPopup.IsOpen = !_drawToolPopup.IsOpen;
        _drawToolDropdown = dropdownButton;
        return dropdownButton;
    }

    /// <summary>
    /// Builds fresh elements on every call, because a WPF element can have only one parent.
    /// SyncToolbar calls this on every sync to replace the button's content.
    /// </summary>
    private object DrawDropdownContent(EditorTool tool)
    {
        var (glyph, mdl2, _) = ToolInfo(tool);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(Glyph(glyph, mdl2));
        panel.Children.Add(new TextBlock
        {
            Text = GlyphChar(Mdl2.ChevronDown), // the dropdown affordance
            Style = (Style)System.Windows.Application.Current.Resources["ToolbarGlyph"],
            FontSize = 9,
            Margin = new Thickness(3, 1, 0, 0),
        });
        return panel;
    }

    /// <summary>Zoom controls: the - % + strip plus a dropdown (Zoom In/Out,
    /// Actual Size) shown when the window is not maximized.</summary>
    private void BuildZoomControls()
    {
        // Zoom steps multiply or divide by 1.25 and are clamped to 0.25–8. Zooming out from 1.0
        // gives 0.8, 0.64, 0.512, 0.41, 0.33, 0.26 and then 0.25.
        var zoomOut = new Button
        {
            Content = Glyph(Mdl2.ZoomOut),
            ToolTip = "Zoom out (Ctrl+-)",
            Style = ToolbarButtonStyle,
        };
        zoomOut.Click += (_, _) => SetZoom(Math.Max(0.25, _canvas.Zoom / 1.25));
        // The fixed 40-unit width keeps the + button from shifting as the percentage changes
        // length.
        _zoomLabel = new TextBlock { Text = "100%", Width = 40, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var zoomIn = new Button
        {
            Content = Glyph(Mdl2.ZoomIn),
            ToolTip = "Zoom in (Ctrl++)",
            Style = ToolbarButtonStyle,
        };
        zoomIn.Click += (_, _) => SetZoom(Math.Min(8, _canvas.Zoom * 1.25));
        var zoomActual = new Button { Content = "1:1", ToolTip = "Actual size — 100% (Ctrl+0)", Style = ToolbarButtonStyle };
        zoomActual.Click += (_, _) => SetZoom(1);
        _zoomStrip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _zoomStrip.Children.Add(zoomOut);
        _zoomStrip.Children.Add(_zoomLabel);
        _zoomStrip.Children.Add(zoomIn);
        _zoomStrip.Children.Add(zoomActual);

        // Mirror of _zoomLabel for compact mode. SetZoom writes both.
        _zoomDropdownLabel = new TextBlock { Text = "100%", VerticalAlignment = VerticalAlignment.Center };
        var dropContent = new StackPanel { Orientation = Orientation.Horizontal };
        dropContent.Children.Add(_zoomDropdownLabel);
        dropContent.Children.Add(new TextBlock
        {
            Text = GlyphChar(Mdl2.ChevronDown),
            Style = (Style)System.Windows.Application.Current.Resources["ToolbarGlyph"],
            FontSize = 9,
            Margin = new Thickness(4, 1, 0, 0),
        });
        _zoomDropdown = new Button
        {
            Content = dropContent,
            ToolTip = "Zoom",
            Style = ToolbarButtonStyle,
            Margin = new Thickness(1, 0, 1, 0),
            Visibility = Visibility.Collapsed,
        };

        var menu = new StackPanel { Margin = new Thickness(4) };
        // Builds one menu row. closeAfter is false for zoom in and out, so repeated clicks work
        // without reopening. Actual size closes the menu.
        Button ZoomRow(object content, string tip, System.Action act, bool closeAfter)
        {
            var row = new Button
            {
                Content = content,
                ToolTip = tip,
                Style = ToolbarButtonStyle,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 1, 0, 1),
            };
            row.Click += (_, _) =>
            {
                act();
                if (closeAfter)
                {
                    _zoomPopup.IsOpen = false;
                }
            };
            return row;
        }
        menu.Children.Add(ZoomRow(GlyphContent(Mdl2.ZoomIn, "Zoom In"), "Zoom in (Ctrl++)", () => SetZoom(Math.Min(8, _canvas.Zoom * 1.25)), false));
        menu.Children.Add(ZoomRow(GlyphContent(Mdl2.ZoomOut, "Zoom Out"), "Zoom out (Ctrl+-)", () => SetZoom(Math.Max(0.25, _canvas.Zoom / 1.25)), false));
        menu.Children.Add(ZoomRow("Actual size (1:1)", "Actual size — 100% (Ctrl+0)", () => SetZoom(1), true));

        // Placed under the zoom dropdown and dismissed by clicking elsewhere, like the draw
        // chooser.
        _zoomPopup = new Popup
        {
            PlacementTarget = _zoomDropdown,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = System.Windows.SystemColors.WindowBrush,
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = menu,
            },
        };
        _zoomDropdown.Click += (_, _) => _zoomPopup.IsOpen = !_zoomPopup.IsOpen;
    }

    /// <summary>When the window is not maximized the toolbar collapses its draw-tool and
    /// zoom strips into dropdowns; when maximized the dropdown popups are closed.</summary>
    private void ApplyToolDensity()
    {
        // Compact means any state other than maximized, including normal and minimized.
        bool compact = WindowState != WindowState.Maximized;
        _drawToolStrip.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        _drawToolDropdown.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        _zoomStrip.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        _zoomDropdown.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        // On maximize, any open dropdown popup is closed, because its button has just been
        // collapsed.
        if (!compact)
        {
            if (_drawToolPopup != null)
            {
                _drawToolPopup.IsOpen = false;
            }
            if (_zoomPopup != null)
            {
                _zoomPopup.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// Assigns almost every control field as it goes. The order of the Children.Add calls is the
    /// left-to-right order on screen.
    /// </summary>
    private UIElement BuildToolbar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 4, 6) };
        // Kept in _toolbar, the StackPanel that holds the tools.
        _toolbar = bar;

        // Select stays its own always-visible button.
        bar.Children.Add(MakeToolButton(EditorTool.Select));

        // Draw group: all six drawing tools as a strip, plus a dropdown holding the
        // same group; ApplyToolDensity shows one or the other.
        _drawToolStrip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var tool in DrawGroup)
        {
            _drawToolStrip.Children.Add(MakeToolButton(tool));
        }
        bar.Children.Add(_drawToolStrip);
        bar.Children.Add(BuildDrawDropdown());

        // These tools stay as individual buttons in both compact and maximized modes.
        foreach (var tool in new[] { EditorTool.Stamp, EditorTool.Blur, EditorTool.Text, EditorTool.Crop })
        {
            bar.Children.Add(MakeToolButton(tool));
        }
        bar.Children.Add(Separator());

        // Color swatch + popup
        _colorSwatch = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderBrush = MediaBrushes.Gray,
            BorderThickness = new Thickness(1),
        };
        // In Select mode, a color picked here also recolors the selection, through ApplyColor.
        var colorButton = new Button
        {
            Content = _colorSwatch,
            ToolTip = "Color — recolors the selected element too",
            Style = ToolbarButtonStyle,
        };
        // Content is filled in by the click handler, not here.
        _colorPopup = new Popup { PlacementTarget = colorButton, Placement = PlacementMode.Bottom, StaysOpen = false };
        colorButton.Click += (_, _) =>
        {
            // Rebuilt on every click, so the highlighted swatch and the recent colors match the
            // current model.
            _colorPopup.Child = BuildColorPopupContent();
            _colorPopup.IsOpen = true;
        };
        bar.Children.Add(colorButton);
        // A Popup renders its Child in its own window, so adding it to the panel does not push the
        // following buttons aside.
        bar.Children.Add(_colorPopup);

        // The slider snaps to whole values in the range 1–50, while the text box accepts up to
        // 200. SyncToolbar clamps the slider to 50, so a width of 120 shows the slider at its
        // maximum and the box showing 120.
        _widthSlider = new Slider
        {
            Minimum = 1,
            Maximum = 50,
            Width = 110,
            Margin = new Thickness(8, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Size in image pixels — same at any zoom",
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
        };
        // All rounding and applying to the selection happen in OnWidthChanged.
        _widthSlider.ValueChanged += (_, e) => OnWidthChanged(e.NewValue);
        _widthBox = new TextBox
        {
            Width = 38,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Type a size in image pixels (1–200)",
        };
        // Typed widths are applied on Enter or when focus leaves the box, not on every keystroke.
        _widthBox.LostFocus += (_, _) => OnWidthBoxCommitted();
        _widthBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnWidthBoxCommitted(); };
        bar.Children.Add(_widthSlider);
        bar.Children.Add(_widthBox);

        // The range 0.5–3.0 does not snap. Outside a sync, each value goes straight into the
        // model's ArrowHeadScale.
        _headSlider = new Slider
        {
            Minimum = 0.5,
            Maximum = 3.0,
            Width = 60,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Arrowhead size",
        };
        _headSlider.ValueChanged += (_, e) => { if (!_syncing) _model.ArrowHeadScale = e.NewValue; };
        _headPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        _headPanel.Children.Add(new TextBlock { Text = "➤", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) });
        _headPanel.Children.Add(_headSlider);
        bar.Children.Add(_headPanel);

        // Shown only for the Rectangle and Ellipse tools. Focusable = false stops the checkbox
        // from taking keyboard focus when clicked.
        _fillCheck = new CheckBox
        {
            Content = "Filled",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Hollow outline or solid fill",
            Focusable = false,
        };
        // Both directions are guarded, because SyncToolbar sets IsChecked, which raises Checked
        // and Unchecked.
        _fillCheck.Checked += (_, _) => { if (!_syncing) _model.ShapeFilled = true; };
        _fillCheck.Unchecked += (_, _) => { if (!_syncing) _model.ShapeFilled = false; };
        bar.Children.Add(_fillCheck);

        // Stamp tool options: which icon, show its name below, and — for a number icon — Hollow + Next #.
        _stampCombo = new ComboBox
        {
            Width = 170,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Which icon the stamp tool places",
            Focusable = false,
        };
        // Each category becomes a disabled bold header followed by that category's stamp types in
        // enum order. Headers have no Tag, so the selection handler ignores them and SyncToolbar
        // never selects one.
        foreach (StampCategory category in Enum.GetValues<StampCategory>())
        {
            _stampCombo.Items.Add(new ComboBoxItem
            {
                Content = "— " + category.CategoryTitle() + " —",
                IsEnabled = false,
                FontWeight = FontWeights.Bold,
            });
            foreach (var type in Enum.GetValues<StampType>().Where(t => t.Category() == category))
            {
                _stampCombo.Items.Add(new ComboBoxItem { Content = type.Title(), Tag = type });
            }
        }
        // Changing the stamp type re-syncs at once so the number-badge options appear or hide.
        _stampCombo.SelectionChanged += (_, _) =>
        {
            if (!_syncing && (_stampCombo.SelectedItem as ComboBoxItem)?.Tag is StampType type)
            {
                _model.StampType = type;
                SyncToolbar();
            }
        };
        _namesCheck = new CheckBox
        {
            Content = "Names",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Show the icon's name below new stamps",
            Focusable = false,
        };
        // Sets whether new stamps show their name. Existing stamps are changed through
        // _selNameCheck.
        _namesCheck.Checked += (_, _) => { if (!_syncing) _model.StampShowName = true; };
        _namesCheck.Unchecked += (_, _) => { if (!_syncing) _model.StampShowName = false; };
        _stampPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        _stampPanel.Children.Add(_stampCombo);
        _stampPanel.Children.Add(_namesCheck);
        bar.Children.Add(_stampPanel);

        // Checked maps to DotStyle.Hollow and unchecked to DotStyle.Solid.
        _hollowCheck = new CheckBox
        {
            Content = "Hollow",
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Solid or hollow badge",
            Focusable = false,
        };
        _hollowCheck.Checked += (_, _) => { if (!_syncing) _model.DotStyle = DotStyle.Hollow; };
        _hollowCheck.Unchecked += (_, _) => { if (!_syncing) _model.DotStyle = DotStyle.Solid; };
        // Takes the number for the next number badge. It is clamped in OnNumberBoxCommitted.
        _numberBox = new TextBox
        {
            Width = 36,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Number for the next dot",
        };
        // Committed on focus loss or Enter, like the width box.
        _numberBox.LostFocus += (_, _) => OnNumberBoxCommitted();
        _numberBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnNumberBoxCommitted(); };
        _dotPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        _dotPanel.Children.Add(_hollowCheck);
        _dotPanel.Children.Add(_numberBox);
        bar.Children.Add(_dotPanel);
        bar.Children.Add(Separator());

        // Same action as Ctrl+V; see PasteImage.
        var pasteButton = new Button { Content = Glyph(Mdl2.Paste), ToolTip = "Paste image from clipboard as an object (Ctrl+V)", Style = ToolbarButtonStyle };
        pasteButton.Click += (_, _) => PasteImage();
        bar.Children.Add(pasteButton);

        // Opens a margin form. The actual expansion happens when its Expand button is clicked.
        var canvasButton = new Button { Content = Glyph(Mdl2.ExpandCanvas), Margin = new Thickness(2, 0, 0, 0), ToolTip = "Expand canvas — add space around the image", Style = ToolbarButtonStyle };
        _canvasPopup = new Popup { PlacementTarget = canvasButton, Placement = PlacementMode.Bottom, StaysOpen = false };
        // Content is rebuilt on each click.
        canvasButton.Click += (_, _) => { _canvasPopup.Child = BuildCanvasPopupContent(); _canvasPopup.IsOpen = true; };
        bar.Children.Add(canvasButton);
        bar.Children.Add(_canvasPopup);
        bar.Children.Add(Separator());

        // Zoom: the -/+/1:1 strip when maximized, a dropdown otherwise
        // (ApplyToolDensity swaps them).
        BuildZoomControls();
        // Both zoom forms are added, and ApplyToolDensity hides one of them.
        bar.Children.Add(_zoomStrip);
        bar.Children.Add(_zoomDropdown);
        bar.Children.Add(Separator());

        // Pending text is committed into the model first, so Undo then works on a history that
        // already contains it.
        _undoButton = new Button { Content = Glyph(Mdl2.Undo), ToolTip = "Undo (Ctrl+Z)", Style = ToolbarButtonStyle };
        _undoButton.Click += (_, _) => { CommitPendingText(); _model.Undo(); };
        _redoButton = new Button { Content = Glyph(Mdl2.Redo), Margin = new Thickness(2, 0, 0, 0), ToolTip = "Redo (Ctrl+Shift+Z)", Style = ToolbarButtonStyle };
        _redoButton.Click += (_, _) => _model.Redo();
        bar.Children.Add(_undoButton);
        bar.Children.Add(_redoButton);

        // Selection panel (shown while something is selected): fill/name/label/delete.
        _selFillCheck = new CheckBox
        {
            Content = "Filled",
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Hollow outline or solid fill",
            Focusable = false,
        };
        // Click is raised only by user interaction, not when SyncToolbar sets IsChecked. The
        // _syncing check is a second guard.
        _selFillCheck.Click += (_, _) => { if (!_syncing) _model.SetFilled(_selFillCheck.IsChecked == true); };
        _selNameCheck = new CheckBox
        {
            Content = "Name",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Show this stamp's name below it",
            Focusable = false,
        };
        // Sets the name flag on the selection; same Click pattern as the fill checkbox.
        _selNameCheck.Click += (_, _) => { if (!_syncing) _model.SetShowName(_selNameCheck.IsChecked == true); };
        // Index 0 is "In" and index 1 is "Out". Unlike Click, SelectionChanged does fire when
        // SyncToolbar sets SelectedIndex, so the _syncing guard is what keeps the sync from
        // writing back.
        _selLabelCombo = new ComboBox
        {
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Number inside or outside the circle",
            Focusable = false,
        };
        _selLabelCombo.Items.Add("In");
        _selLabelCombo.Items.Add("Out");
        _selLabelCombo.SelectionChanged += (_, _) => { if (!_syncing) _model.SetLabelOutside(_selLabelCombo.SelectedIndex == 1); };
        // SyncToolbar swaps this content to show a count when more than one element is selected.
        _deleteButton = new Button { Content = Glyph(Mdl2.Delete), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Delete selected element(s) (Del)", Style = ToolbarButtonStyle };
        _deleteButton.Click += (_, _) => _model.DeleteSelected();
        // Shown only when a single element is selected through SelectedIndex; see SyncToolbar.
        _flattenButton = new Button { Content = "Flatten", Margin = new Thickness(2, 0, 0, 0), ToolTip = "Flatten selected element into the image (no longer editable)", Style = ToolbarButtonStyle };
        _flattenButton.Click += (_, _) => _model.FlattenSelected();
        _selectionPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        _selectionPanel.Children.Add(_selFillCheck);
        _selectionPanel.Children.Add(_selNameCheck);
        _selectionPanel.Children.Add(_selLabelCombo);
        _selectionPanel.Children.Add(_deleteButton);
        _selectionPanel.Children.Add(_flattenButton);
        bar.Children.Add(_selectionPanel);

        // Right block (fixed, never scrolls): Copy + Save sit right of the tools.
        var saveBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
        // Copy shows a temporary confirmation; see CopyRendered.
        _copyButton = new Button { Content = GlyphContent(Mdl2.Copy, "Copy"), ToolTip = "Copy flattened image (Ctrl+Shift+C)", Style = ToolbarButtonStyle };
        _copyButton.Click += (_, _) => CopyRendered();
        var saveButton = new Button { Content = GlyphContent(Mdl2.Save, "Save…"), Margin = new Thickness(2, 0, 0, 0), ToolTip = "Save the flat PNG plus editable .snapproj (Ctrl+S)", Style = ToolbarButtonStyle };
        saveButton.Click += (_, _) => SaveDocument();
        saveBar.Children.Add(Separator());
        saveBar.Children.Add(_copyButton);
        saveBar.Children.Add(saveButton);

        // Toolbar: tools fill the left and scroll instead of overflowing when the
        // window gets small. Copy/Save stay pinned on the right.
        var tools = new ScrollViewer
        {
            Content = bar,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        // saveBar is docked right and added before the tool scroller. The tools, added last, fill
        // the remaining width and scroll horizontally instead of pushing Copy and Save off screen.
        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(saveBar, Dock.Right);
        layout.Children.Add(saveBar);
        layout.Children.Add(tools);
        return layout;
    }

    /// <summary>
    /// A new Border on every call, because one element cannot appear in several places in the tree.
    /// </summary>
    private static UIElement Separator() => new Border
    {
        Width = 1,
        Height = 20,
        Background = (MediaBrush)Application.Current.Resources["ToolbarBorder"],
        Margin = new Thickness(7, 0, 7, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Layout is the default palette, then a Recent row only when the model has recent colors, then
    /// the system color dialog.
    /// </summary>
    private UIElement BuildColorPopupContent()
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(SwatchGrid(DefaultPalette));
        if (_model.RecentColors.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "Recent", Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            panel.Children.Add(SwatchGrid(_model.RecentColors.ToArray()));
        }
        var more = new Button { Content = "More colors…", Margin = new Thickness(0, 8, 0, 0) };
        more.Click += (_, _) =>
        {
            _colorPopup.IsOpen = false;
            // The popup closes before the modal dialog opens. The current hex gets a '#' prefix so
            // ColorTranslator.FromHtml can parse it as the dialog's starting color.
            var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.ColorTranslator.FromHtml("#" + _model.ColorHex),
                FullOpen = true,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // X2 gives two uppercase hex digits per channel. For example, R=18, G=52, B=171
                // becomes "1234AB", the same form as the palette.
                ApplyColor($"{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
            }
        };
        panel.Children.Add(more);
        return new Border
        {
            Background = System.Windows.SystemColors.WindowBrush,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    private UIElement SwatchGrid(string[] hexes)
    {
        // Each button is 22 wide plus 2 of margin on each side, 26 in all. A width of 182
        // therefore holds 7 per row, so the 14 default colors make two rows.
        var grid = new WrapPanel { Width = 182 };
        foreach (var hex in hexes)
        {
            // The swatch equal to the current color gets a thicker accent border. The hex is kept
            // in Tag so the click handler can read it back.
            var button = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(2),
                Background = WpfGeometry.BrushFromHex(hex),
                BorderBrush = hex == _model.ColorHex
                    ? WpfGeometry.BrushFromHex("007AFF")
                    : System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(hex == _model.ColorHex ? 2 : 1),
                Tag = hex,
            };
            // The color is read from the clicked button's Tag, then the popup closes.
            button.Click += (sender, _) =>
            {
                ApplyColor((string)((Button)sender).Tag);
                _colorPopup.IsOpen = false;
            };
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// The four margin fields start at "0". Top and Bottom sit on the first row, Left and Right on
    /// the second. Background index 0 means a transparent fill.
    /// </summary>
    private UIElement BuildCanvasPopupContent()
    {
        TextBox Field() => new TextBox { Width = 50, Margin = new Thickness(4, 2, 8, 2), Text = "0" };

        var top = Field();
        var left = Field();
        var bottom = Field();
        var right = Field();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        Place(new TextBlock { Text = "Top", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Place(top, 0, 1);
        Place(new TextBlock { Text = "Bottom", VerticalAlignment = VerticalAlignment.Center }, 0, 2);
        Place(bottom, 0, 3);
        Place(new TextBlock { Text = "Left", VerticalAlignment = VerticalAlignment.Center }, 1, 0);
        Place(left, 1, 1);
        Place(new TextBlock { Text = "Right", VerticalAlignment = VerticalAlignment.Center }, 1, 2);
        Place(right, 1, 3);

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "Expand Canvas (pixels)", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(grid);
        var background = new ComboBox { Margin = new Thickness(0, 6, 0, 0) };
        background.Items.Add("Transparent");
        background.Items.Add("White");
        background.Items.Add("Black");
        background.SelectedIndex = 0;
        panel.Children.Add(background);
        var apply = new Button { Content = "Expand", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        apply.Click += (_, _) =>
        {
            // White and Black map to colors. Transparent, or anything else, gives a null fill.
            MediaColor? fill = background.SelectedIndex switch
            {
                1 => System.Windows.Media.Colors.White,
                2 => System.Windows.Media.Colors.Black,
                _ => null,
            };
            // Arguments go in the order top, left, bottom, right. Fields that are empty or not
            // numbers count as 0, and negative values are passed on unchanged.
            _model.ExpandCanvas(Dbl(top), Dbl(left), Dbl(bottom), Dbl(right), fill);
            _canvasPopup.IsOpen = false;
        };
        panel.Children.Add(apply);
        return new Border
        {
            Background = System.Windows.SystemColors.WindowBrush,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    /// <summary>
    /// Parses with the current culture and returns 0 for any text that is not a number.
    /// </summary>
    internal static double Dbl(TextBox box) => double.TryParse(box.Text, out var value) ? value : 0;

    /// <summary>
    /// Pending text is committed first so switching tools never drops it. Any tool other than
    /// Select clears the selection before the model notifies.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        CommitPendingText();
        _model.Tool = tool;
        if (tool != EditorTool.Select)
        {
            _model.SelectedId = null;
        }
        _model.Notify();
    }

    /// <summary>
    /// Sets the default color and records it as recently used. In Select mode it also recolors the
    /// selection. The sync then refreshes the swatch.
    /// </summary>
    private void ApplyColor(string hex)
    {
        _model.ColorHex = hex;
        _model.NoteColorUsed(hex);
        if (_model.Tool == EditorTool.Select)
        {
            _model.ApplyColorToSelection(hex);
        }
        SyncToolbar();
    }

    /// <summary>
    /// Ignored during a sync, because SyncToolbar sets the slider. Otherwise it rounds to a whole
    /// width, mirrors it into the box, and in Select mode applies it to the selection.
    /// </summary>
    private void OnWidthChanged(double width)
    {
        if (_syncing)
        {
            return;
        }
        _model.StrokeWidth = Math.Round(width);
        _widthBox.Text = ((int)_model.StrokeWidth).ToString();
        if (_model.Tool == EditorTool.Select)
        {
            _model.ApplyWidthToSelection(_model.StrokeWidth);
        }
    }

    /// <summary>
    /// Values are clamped to 1–200: "500" becomes 200 and "0" becomes 1. Text that is not an
    /// integer changes nothing, and the sync then restores the box from the model's width.
    /// </summary>
    private void OnWidthBoxCommitted()
    {
        if (int.TryParse(_widthBox.Text, out var value))
        {
            var width = Math.Min(200, Math.Max(1, value));
            _model.StrokeWidth = width;
            if (_model.Tool == EditorTool.Select)
            {
                _model.ApplyWidthToSelection(width);
            }
        }
        SyncToolbar();
    }

    /// <summary>
    /// Clamped to 1–999. Invalid text is replaced by the current number when SyncToolbar runs.
    /// </summary>
    private void OnNumberBoxCommitted()
    {
        if (int.TryParse(_numberBox.Text, out var value))
        {
            _model.NextDotNumber = Math.Min(999, Math.Max(1, value));
        }
        SyncToolbar();
    }

    /// <summary>
    /// Does no clamping itself, so every caller clamps first. The label rounds to a whole percent,
    /// for example 1.5625 shows as "156%". An open text box is moved to follow the new zoom.
    /// </summary>
    private void SetZoom(double zoom)
    {
        _canvas.Zoom = zoom;
        _canvas.Refresh();
        var text = $"{Math.Round(zoom * 100)}%";
        _zoomLabel.Text = text;
        _zoomDropdownLabel.Text = text;
        RepositionTextBox();
    }

    private void SyncToolbar()
    {
        // The try/finally clears _syncing even if a step throws, so control events are never left
        // muted.
        _syncing = true;
        try
        {
            foreach (var (tool, button) in _toolButtons)
            {
                button.IsChecked = _model.Tool == tool;
            }
            // Outside the draw group, the dropdown shows Pen without the checked background.
            var drawMode = DrawGroup.Contains(_model.Tool);
            _drawToolDropdown.Content = DrawDropdownContent(drawMode ? _model.Tool : EditorTool.Pen);
            _drawToolDropdown.Background = drawMode
                ? (MediaBrush)Application.Current.Resources["ToolbarChecked"]
                : MediaBrushes.Transparent;
            _drawToolDropdown.BorderBrush = drawMode
                ? (MediaBrush)Application.Current.Resources["ToolbarCheckedBorder"]
                : MediaBrushes.Transparent;

            _colorSwatch.Background = WpfGeometry.BrushFromHex(_model.ColorHex);

            // There is a selected element only in Select mode, and only when the model reports a
            // single SelectedIndex into Annotations.
            var selected = _model.Tool == EditorTool.Select && _model.SelectedIndex is { } index
                ? _model.Annotations[index]
                : null;
            if (selected != null)
            {
                // The selection's values are copied into the model, so the controls show them and
                // they become the defaults for the next drawing. For text, the size is FontSize/3
                // clamped to 1–50, the inverse of CommitPendingText. A font of 42 shows 14, and a
                // font of 14 shows 5.
                _model.ColorHex = selected.ColorHex;
                _colorSwatch.Background = WpfGeometry.BrushFromHex(selected.ColorHex);
                _model.StrokeWidth = selected.Tool == EditorTool.Text
                    ? Math.Min(50, Math.Max(1, Math.Round(selected.FontSize / 3)))
                    : Math.Min(200, Math.Max(1, Math.Round(selected.Width)));
                if (selected.Tool == EditorTool.Arrow)
                {
                    _model.ArrowHeadScale = selected.HeadScale;
                }
            }
            // The slider stops at 50, while the box shows the full width up to 200.
            _widthSlider.Value = Math.Min(50, _model.StrokeWidth);
            _widthBox.Text = ((int)_model.StrokeWidth).ToString();
            _headSlider.Value = _model.ArrowHeadScale;
            _headPanel.Visibility = _model.Tool == EditorTool.Arrow ? Visibility.Visible : Visibility.Collapsed;
            _fillCheck.Visibility = _model.Tool is EditorTool.Rectangle or EditorTool.Ellipse ? Visibility.Visible : Visibility.Collapsed;
            _fillCheck.IsChecked = _model.ShapeFilled;
            _stampPanel.Visibility = _model.Tool == EditorTool.Stamp ? Visibility.Visible : Visibility.Collapsed;
            // Selects the combo entry whose Tag matches the model's stamp type. Headers are
            // skipped because they have no Tag.
            foreach (var item in _stampCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is StampType type && type == _model.StampType)
                {
                    _stampCombo.SelectedItem = item;
                    break;
                }
            }
            _namesCheck.IsChecked = _model.StampShowName;
            // The badge options appear only for the NumberCircle stamp type while the Stamp tool
            // is active.
            _dotPanel.Visibility = _model.Tool == EditorTool.Stamp && _model.StampType == StampType.NumberCircle
                ? Visibility.Visible : Visibility.Collapsed;
            _hollowCheck.IsChecked = _model.DotStyle == DotStyle.Hollow;
            _numberBox.Text = _model.NextDotNumber.ToString();
            _undoButton.IsEnabled = _model.CanUndo;
            _redoButton.IsEnabled = _model.CanRedo;
            // This test uses SelectedIds, which can hold several elements, while selected needs
            // SelectedIndex. When only SelectedIds is populated, selected is null and the
            // per-element controls and Flatten hide, so Delete is left.
            var hasSelection = _model.Tool == EditorTool.Select && _model.SelectedIds.Count > 0;
            _selectionPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            if (hasSelection)
            {
                _selFillCheck.Visibility = selected?.Tool is EditorTool.Rectangle or EditorTool.Ellipse or EditorTool.Polygon
                    ? Visibility.Visible : Visibility.Collapsed;
                _selFillCheck.IsChecked = selected?.Filled ?? false;
                _selNameCheck.Visibility = selected?.Tool == EditorTool.Stamp ? Visibility.Visible : Visibility.Collapsed;
                _selNameCheck.IsChecked = selected?.ShowName ?? false;
                _selLabelCombo.Visibility = selected?.IsNumberBadge == true ? Visibility.Visible : Visibility.Collapsed;
                _selLabelCombo.SelectedIndex = selected?.LabelOutside == true ? 1 : 0;
                // With several elements selected, the delete button shows the count next to the
                // glyph.
                _deleteButton.Content = _model.SelectedIds.Count > 1
                    ? GlyphContent(Mdl2.Delete, _model.SelectedIds.Count.ToString())
                    : Glyph(Mdl2.Delete);
                _flattenButton.Visibility = _model.SelectedIndex.HasValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Any earlier text is committed first, so opening a new box never discards typing. A non-null
    /// template means an existing text annotation is being edited, and its text preloads the box
    /// with the caret at the end.
    /// </summary>
    private void BeginTextEdit(PointD position, Annotation template)
    {
        CommitPendingText();
        _textPosition = position;
        _textTemplate = template;
        _textBox.Text = template?.Text ?? "";
        RepositionTextBox();
        _textBox.Visibility = Visibility.Visible;
        _textBox.Focus();
        _textBox.CaretIndex = _textBox.Text.Length;
    }

    /// <summary>
    /// Does nothing when no text is pending. Otherwise it maps the image position through the
    /// canvas and uses it as a top-left margin, which works because the box is top-left aligned in
    /// the shared Grid cell.
    /// </summary>
    private void RepositionTextBox()
    {
        if (_textPosition is not { } position)
        {
            return;
        }
        var point = _canvas.CanvasPoint(position);
        _textBox.Margin = new Thickness(point.X, point.Y, 0, 0);
    }

    /// <summary>
    /// State is captured and the box is cleared and hidden before any check, so every path,
    /// including the early return, closes the editor. Calling it when nothing is pending is a
    /// no-op.
    /// </summary>
    private void CommitPendingText()
    {
        var position = _textPosition;
        var text = _textBox.Text;
        var template = _textTemplate;
        _textPosition = null;
        _textTemplate = null;
        _textBox.Text = "";
        _textBox.Visibility = Visibility.Collapsed;
        // Blank or whitespace-only text commits nothing. When editing, the original annotation
        // stays unchanged.
        if (position == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (template != null)
        {
            // Editing works on a clone whose text and single anchor point are replaced. It is
            // committed with false, where a new annotation passes true.
            var edited = template.Clone();
            edited.Text = text;
            edited.Points = new System.Collections.Generic.List<PointD> { position.Value };
            _model.Commit(edited, false);
            return;
        }
        // The font size derives from the stroke width: width 3 gives max(14, 9) = 14, and width 10
        // gives 30.
        var annotation = new Annotation
        {
            Tool = EditorTool.Text,
            Points = new System.Collections.Generic.List<PointD> { position.Value },
            ColorHex = _model.ColorHex,
            Width = 1,
            Text = text,
            FontSize = Math.Max(14, _model.StrokeWidth * 3),
        };
        _model.Commit(annotation, true);
    }

    private void PasteImage()
    {
        // Does nothing when the clipboard holds no image or when its size is not positive.
        var clip = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        if (clip == null)
        {
            return;
        }
        var size = _model.ImageSize;
        var maxW = size.Width * 0.6;
        var maxH = size.Height * 0.6;
        var sourceW = clip.PixelWidth;
        var sourceH = clip.PixelHeight;
        if (sourceW <= 0 || sourceH <= 0)
        {
            return;
        }
        // The pasted image is fit within 60% of the image size and never enlarged. For a 1000×800
        // image and a 1200×400 paste, the scale is min(1, 0.5, 1.2) = 0.5. That gives a 600×200
        // frame centered at (200, 300).
        var scale = Math.Min(1, Math.Min(maxW / sourceW, maxH / sourceH));
        var frame = new RectD((size.Width - sourceW * scale) / 2, (size.Height - sourceH * scale) / 2, sourceW * scale, sourceH * scale);
        // Its four points are the frame corners, clockwise from the top-left. The PNG bytes and
        // the frame are stored on the annotation itself.
        var annotation = new Annotation
        {
            Tool = EditorTool.Image,
            Points = new System.Collections.Generic.List<PointD>
            {
                new(frame.MinX, frame.MinY), new(frame.MaxX, frame.MinY),
                new(frame.MaxX, frame.MaxY), new(frame.MinX, frame.MaxY),
            },
            ColorHex = _model.ColorHex,
            Width = 2,
            ImagePng = ImageUtils.PngData(clip),
            ImageFrame = frame,
        };
        _model.Commit(annotation, true);
        // After pasting, the editor switches to Select with the new image selected, so it can be
        // moved or resized at once.
        _model.Tool = EditorTool.Select;
        _model.SelectedId = annotation.Id;
        _model.Notify();
    }

    private void CopyRendered()
    {
        // Pending text is committed first so the copied image includes it. A null render copies
        // nothing.
        CommitPendingText();
        var rendered = AnnotationRenderer.Render(_model);
        if (rendered == null)
        {
            return;
        }
        ImageUtils.CopyToClipboard(rendered);
        // The button shows a confirmation for 1.5 seconds. The timer stops after its first tick,
        // and each click starts its own timer.
        _copyButton.Content = GlyphContent(Mdl2.Check, "Copied!");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            _copyButton.Content = GlyphContent(Mdl2.Copy, "Copy");
            timer.Stop();
        };
        timer.Start();
    }

    private void SaveDocument()
    {
        // Same commit-then-render steps as copy. The window is passed to DocumentSaver, and its
        // result is not used here, unlike in OnClosing.
        CommitPendingText();
        var rendered = AnnotationRenderer.Render(_model);
        if (rendered == null)
        {
            return;
        }
        DocumentSaver.Save(rendered, _model, this);
    }

    /// <summary>
    /// Reports the model's dirty flag for code outside the window.
    /// </summary>
    public bool HasUnsavedChanges => _model.IsDirty;

    /// <summary>When set, the window closes without asking to save changes.</summary>
    public bool DiscardChangesOnClose { get; set; }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Yes saves first and keeps the window open if rendering fails or the save returns false.
        // No closes and discards. Cancel keeps it open. With DiscardChangesOnClose set, or a clean
        // model, it closes without asking.
        if (_model.IsDirty && !DiscardChangesOnClose)
        {
            var result = MessageBox.Show(
                this,
                "Your annotations will be lost if you close without saving.\n\nSave changes to this screenshot?",
                "SnapshotBar",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
            if (result == MessageBoxResult.Yes)
            {
                CommitPendingText();
                var rendered = AnnotationRenderer.Render(_model);
                if (rendered == null || !DocumentSaver.Save(rendered, _model, this))
                {
                    // Save was cancelled or failed → stay open.
                    e.Cancel = true;
                }
            }
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Shortcuts are window-level KeyBindings wrapped in RelayCommand. Both Ctrl+Shift+Z and Ctrl+Y
    /// redo. OemMinus and OemPlus are the main-keyboard keys, and D0 is the top-row zero.
    /// </summary>
    private void WireShortcuts()
    {
        void Bind(Key key, ModifierKeys modifiers, System.Action action) =>
            InputBindings.Add(new KeyBinding(new RelayCommand(action), key, modifiers));
        // Ctrl+Z commits pending text before undoing, matching the toolbar Undo button.
        Bind(Key.Z, ModifierKeys.Control, () => { CommitPendingText(); _model.Undo(); });
        Bind(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, _model.Redo);
        Bind(Key.Y, ModifierKeys.Control, _model.Redo);
        Bind(Key.C, ModifierKeys.Control | ModifierKeys.Shift, CopyRendered);
        Bind(Key.S, ModifierKeys.Control, SaveDocument);
        Bind(Key.V, ModifierKeys.Control, PasteImage);
        Bind(Key.OemMinus, ModifierKeys.Control, () => SetZoom(Math.Max(0.25, _canvas.Zoom / 1.25)));
        Bind(Key.OemPlus, ModifierKeys.Control, () => SetZoom(Math.Min(8, _canvas.Zoom * 1.25)));
        Bind(Key.D0, ModifierKeys.Control, () => SetZoom(1));
        // Delete and Backspace are caught in preview at window level. They pass through whenever
        // any TextBox has focus, so the text, width and number boxes still edit normally. They
        // delete only in Select mode with a selection, and they mark the key handled only when
        // something is deleted.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                if (System.Windows.Input.Keyboard.FocusedElement is TextBox)
                {
                    return;
                }
                if (_model.Tool != EditorTool.Select || _model.SelectedIds.Count == 0)
                {
                    return;
                }
                _model.DeleteSelected();
                e.Handled = true;
            }
        };
    }
}
