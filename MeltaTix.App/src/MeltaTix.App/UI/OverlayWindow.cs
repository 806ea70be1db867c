/*
 * Shows one monitor's captured frame full-screen so the user can drag out a selection, optionally
 * annotate inside it, and then hand a PNG of that area to subscribers through events. Mouse
 * handlers drive a small state machine in _mode (idle, new selection, move or resize, drawing),
 * while key and button handlers route into Choose, Output, Record or Undo. The selection is kept
 * in window units and converted to captured-pixel units by ToPhysical whenever a size, crop or
 * recording area is needed. Finished annotations sit both in the Ink canvas and in _drawings,
 * which keeps their order for undo; Render composites them over the frame only when there are any.
 * Every change to _selection is followed by UpdateSelectionVisuals so the frame, handles, size
 * label, ink clip and dim mask stay in step.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MeltaTix.App.Native;
using MeltaTix.App.Services;
using MeltaTix.Core.Imaging;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Text;
using Color = System.Windows.Media.Color;
using Geometry = MeltaTix.Core.Imaging.Geometry;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace MeltaTix.App.UI;

/// <summary>
/// One snip per monitor: drag to select, annotate, then extract/read/ask/describe/save/copy.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// The captured frame: Bounds gives its pixel size and its position on the virtual desktop, and
    /// it supplies both the displayed image and the crops.
    /// </summary>
    private readonly MonitorShot _shot;
    /// <summary>
    /// Committed annotations in creation order. The shape being dragged and an open text editor
    /// only join this list once they are finished.
    /// </summary>
    private readonly List<UIElement> _drawings = new();

    private DragMode _mode = DragMode.None;
    /// <summary>
    /// Anchor of the current drag in Layer coordinates. It serves new selections, selection edits
    /// and shape drawing, and it is the origin for SnapAngle.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Snapshot of the selection and of the grabbed handle taken at mouse down, so each move is
    /// computed from the original box plus the total delta instead of piling up small steps.
    /// </summary>
    private Box _dragOriginal;
    private Handle _dragHandle;

    /// <summary>
    /// Kept in window units; Rect.Empty means there is no selection.
    /// </summary>
    private Rect _selection = Rect.Empty;
    /// <summary>
    /// Null means the mouse edits the selection. Otherwise it holds the Tag of the active tool
    /// button; any tag that StartDrawing does not name draws a rectangle.
    /// </summary>
    private string? _tool;
    private Color _color = Color.FromRgb(255, 59, 92);
    /// <summary>
    /// Changed by the wheel within 1 to 12. It also sets marker width, arrowhead size and text font
    /// size.
    /// </summary>
    private double _thickness = 3;
    private Shape? _current;
    private TextBox? _editor;

    internal OverlayWindow(MonitorShot shot)
    {
        _shot = shot;
        InitializeComponent();
        // Optional buttons appear only when a handler is registered. OnKeyDown checks the same
        // visibility, so their shortcuts follow the buttons.
        ImageAiButton.Visibility = SnapActions.ImageAiHandler is null
            ? Visibility.Collapsed : Visibility.Visible;
        RecordButton.Visibility = SnapActions.RecordHandler is null
            ? Visibility.Collapsed : Visibility.Visible;
        ChatButton.Visibility = SnapActions.ChatHandler is null
            ? Visibility.Collapsed : Visibility.Visible;
        Shot.Source = shot.Source;
        UpdateDim();
        HighlightSwatch();
    }

    /// <summary>
    /// Chosen also carries the pixel size of the cropped area. RecordRequested carries a rectangle
    /// in virtual-desktop pixels.
    /// </summary>
    internal event Action<OverlayWindow, SnapAction, byte[], System.Drawing.Size>? Chosen;
    internal event Action<OverlayWindow, OverlayOutput, byte[]>? OutputRequested;
    internal event Action<OverlayWindow, System.Drawing.Rectangle>? RecordRequested;
    public event Action? Cancelled;

    internal MonitorShot ShotData => _shot;

    /// <summary>
    /// A click with no drag leaves Rect(p, p), which has zero size, so it does not count as a
    /// selection.
    /// </summary>
    private bool HasSelection => !_selection.IsEmpty && _selection.Width > 0 && _selection.Height > 0;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // SetWindowPos takes physical pixels, so the window covers exactly the captured monitor's
        // bounds and stays topmost.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        NativeMethods.AddExStyle(hwnd, NativeMethods.WS_EX_TOOLWINDOW); // keep it out of alt-tab
        var b = _shot.Bounds;
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height, 0x0040u); // SWP_SHOWWINDOW
    }

    /// <summary>
    /// Puts keyboard focus on the overlay so Enter/Esc/Ctrl+C work right away.
    /// </summary>
    public void FocusOverlay()
    {
        // Activating the window, forcing it to the foreground and focusing the window element
        // together make key presses reach OnKeyDown.
        Activate();
        NativeMethods.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        Focus();
        Keyboard.Focus(this);
    }

    // --- selection ---
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the toolbars or the open text box return early so those controls handle them.
        // Any other click first commits pending text, which places it.
        if (IsOverBars() || (_editor?.IsMouseOver ?? false)) return; // toolbars still fire
        CommitText();
        var p = e.GetPosition(Layer);
        // While a tool is active, clicks only draw, and only inside the selection. The selection
        // cannot be redrawn until the tool is toggled off.
        if (HasSelection && _tool is not null)
        {
            if (_selection.Contains(p))
                StartDrawing(p);
            return;
        }

        // Without a tool, a hit on the selection starts a move or resize. A miss starts a fresh
        // zero-size selection at the click, which replaces the old one.
        var handle = HasSelection ? Geometry.HitTest(ToBox(_selection), p.X, p.Y) : Handle.None;
        if (handle != Handle.None)
        {
            _mode = DragMode.EditSelection;
            _dragHandle = handle;
            _dragOriginal = ToBox(_selection);
        }
        else
        {
            _mode = DragMode.NewSelection;
            _selection = new Rect(p, p);
        }
        _dragStart = p;
        // The bars hide during the drag and are placed again in OnMouseUp. Capturing the mouse
        // keeps move events coming if the pointer leaves the window.
        SetBarsVisible(false);
        Hint.Visibility = Visibility.Collapsed;
        CaptureMouse();
        UpdateSelectionVisuals();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Layer);
        switch (_mode)
        {
            case DragMode.None:
                UpdateCursor(p);
                break;
            case DragMode.NewSelection:
                // Only the moving corner is clamped to the window. Rect(start, p) normalizes, so
                // dragging up-left works: start (200,150) with p (50,40) gives X=50, Y=40, W=150,
                // H=110.
                p = new Point(Math.Clamp(p.X, 0, ActualWidth), Math.Clamp(p.Y, 0, ActualHeight));
                _selection = new Rect(_dragStart, p);
                UpdateSelectionVisuals();
                break;
            case DragMode.EditSelection:
                var b = Geometry.Drag(_dragOriginal, _dragHandle, p.X - _dragStart.X, p.Y - _dragStart.Y, ActualWidth, ActualHeight);
                _selection = ToRect(b);
                UpdateSelectionVisuals();
                break;
            case DragMode.Drawing:
                UpdateDrawing(p);
                break;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A mouse up with no drag started, such as after a toolbar click, is ignored.
        if (_mode == DragMode.None) return;
        var was = _mode;
        _mode = DragMode.None;
        ReleaseMouseCapture();

        if (was == DragMode.Drawing) { FinishDrawing(); return; }

        // The size test runs in captured pixels. A selection that is too small is dropped and the
        // hint returns.
        var px = ToPhysical(_selection);
        if (ImageSizing.IsTooSmall(px.Width, px.Height))
        {
            _selection = Rect.Empty;
            UpdateSelectionVisuals();
            Hint.Visibility = Visibility.Visible;
            return;
        }
        UpdateSelectionVisuals();
        ShowBars();
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e) => Cancelled?.Invoke();

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_tool is null) return;
        // Math.Sign turns any wheel delta into one step, so 3 becomes 4 on a notch up and 12 stays
        // at 12. The refresh updates the size shown in the label.
        _thickness = Math.Clamp(_thickness + Math.Sign(e.Delta), 1, 12);
        UpdateSelectionVisuals();
    }

    private void UpdateCursor(Point p)
    {
        // The bars are visible only when there is a selection, so the arrow appears only over the
        // bars and the crosshair appears everywhere else.
        if (!HasSelection || IsOverBars())
        {
            Cursor = HasSelection && IsOverBars() ? Cursors.Arrow : Cursors.Cross;
            return;
        }
        if (_tool is not null)
        {
            Cursor = !_selection.Contains(p) ? Cursors.Arrow
                : _tool == "Text" ? Cursors.IBeam : Cursors.Cross;
            return;
        }
        // With no tool active, the cursor shows which handle of the selection is under the
        // pointer.
        Cursor = Geometry.HitTest(ToBox(_selection), p.X, p.Y) switch
        {
            Handle.Move => Cursors.SizeAll,
            Handle.NorthWest or Handle.SouthEast => Cursors.SizeNWSE,
            Handle.NorthEast or Handle.SouthWest => Cursors.SizeNESW,
            Handle.West or Handle.East => Cursors.SizeWE,
            Handle.North or Handle.South => Cursors.SizeNS,
            _ => Cursors.Cross,
        };
    }

    // --- keys ---
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While typing annotation text, Enter and Esc are for the text box.
        if (_editor is not null && _editor.IsKeyboardFocusWithin)
        {
            // Shift+Enter is left unhandled so the multi-line box inserts a newline. Every other
            // key passes through to the box for typing.
            if (e.Key == Key.Escape) { CancelText(); e.Handled = true; }
            else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                CommitText(); e.Handled = true;
            }
            return;
        }

        // Escape, Ctrl+A and Ctrl+Z work without a selection. The letter shortcuts below need a
        // finished selection and no drag in progress.
        if (e.Key == Key.Escape) { Cancelled?.Invoke(); e.Handled = true; return; }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.A)
        {
            SelectFullScreen(); e.Handled = true; return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z)
        {
            Undo(); e.Handled = true; return;
        }

        if (!HasSelection || _mode != DragMode.None) return;
        // The key is marked handled first; the default case clears the flag so unmatched keys keep
        // routing.
        e.Handled = true;
        switch (e.Key)
        {
            // No modifier check here, so both C and Ctrl+C copy.
            case Key.C: Output(OverlayOutput.Copy); break;
            case Key.S when Keyboard.Modifiers.HasFlag(ModifierKeys.Control): Output(OverlayOutput.Save); break;
            // The guard covers both keys, so Ctrl+Enter and Ctrl+T do nothing.
            case Key.Enter or Key.T when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                Choose(SnapAction.ExtractText); break;
            case Key.D when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                Choose(SnapAction.DescribeImage); break;
            case Key.R when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                Choose(SnapAction.ReadText); break;
            case Key.P when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                Choose(SnapAction.AskPrompt); break;
            case Key.A when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                Choose(SnapAction.AskPromptArabic); break;
            // These three shortcuts act only while their optional button is shown.
            case Key.I when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && ImageAiButton.Visibility == Visibility.Visible:
                Output(OverlayOutput.ImageAi); break;
            case Key.V when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && RecordButton.Visibility == Visibility.Visible:
                Record(); break;
            case Key.Q when !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && ChatButton.Visibility == Visibility.Visible:
                Output(OverlayOutput.Chat); break;
            default: e.Handled = false; break;
        }
    }

    // --- button handlers ---
    private void OnExtract(object sender, RoutedEventArgs e) => Choose(SnapAction.ExtractText);
    private void OnDescribe(object sender, RoutedEventArgs e) => Choose(SnapAction.DescribeImage);
    private void OnRead(object sender, RoutedEventArgs e) => Choose(SnapAction.ReadText);

    private void OnImageAi(object sender, RoutedEventArgs e) => Output(OverlayOutput.ImageAi);

    private void OnRecord(object sender, RoutedEventArgs e) => Record();

    private void OnChat(object sender, RoutedEventArgs e) => Output(OverlayOutput.Chat);

    /// <summary>Asks for a recording of the selection, in virtual-desktop coordinates.</summary>
    private void Record()
    {
        // The selection is converted to pixels, clipped to the frame, required to be at least
        // 16×16, and then shifted by the monitor origin. For example, with Bounds.X = 1920 the
        // area (100,50,400,300) becomes (2020,50,400,300).
        if (!HasSelection) return;
        var px = ToPhysical(_selection);
        px.Intersect(new System.Drawing.Rectangle(0, 0, _shot.Bounds.Width, _shot.Bounds.Height));
        if (px.Width >= 16 && px.Height >= 16)
        {
            px.Offset(_shot.Bounds.X, _shot.Bounds.Y); // overlay-local → virtual-desktop coords
            RecordRequested?.Invoke(this, px);
        }
    }

    private void OnPrompt(object sender, RoutedEventArgs e) => Choose(SnapAction.AskPrompt);
    private void OnPromptArabic(object sender, RoutedEventArgs e) => Choose(SnapAction.AskPromptArabic);
    private void OnCopyImage(object sender, RoutedEventArgs e) => Output(OverlayOutput.Copy);
    private void OnSave(object sender, RoutedEventArgs e) => Output(OverlayOutput.Save);
    private void OnCancel(object sender, RoutedEventArgs e) => Cancelled?.Invoke();
    private void OnUndo(object sender, RoutedEventArgs e) => Undo();
    private void OnFullScreen(object sender, RoutedEventArgs e) => SelectFullScreen();

    private void OnTool(object sender, RoutedEventArgs e)
    {
        // Pending text is committed before the tool changes. Clicking the active tool again clears
        // _tool and returns to selection editing.
        CommitText();
        var tag = (string)((Button)sender).Tag;
        _tool = _tool == tag ? null : tag;
        foreach (var b in ToolButtons())
            b.Background = (string)b.Tag == _tool ? ActiveToolBrush : Brushes.Transparent;
        // The refresh hides or shows the handles and switches the size label format. Focus then
        // returns to the window so shortcuts keep working after a button click.
        UpdateSelectionVisuals();
        Keyboard.Focus(this);
    }

    private void OnColor(object sender, RoutedEventArgs e)
    {
        // The new colour comes from the swatch button's solid background. An open editor recolours
        // at once and gets the focus back so typing continues.
        _color = ((SolidColorBrush)((Button)sender).Background).Color;
        if (_editor is not null) _editor.Foreground = Frozen(_color);
        HighlightSwatch();
        Keyboard.Focus((IInputElement?)_editor ?? this);
    }

    /// <summary>
    /// Only buttons with a string Tag count as tools; the other toolbar buttons are excluded.
    /// </summary>
    private IEnumerable<Button> ToolButtons() =>
        ((StackPanel)ToolBar.Child).Children.OfType<Button>().Where(b => b.Tag is string);

    private void HighlightSwatch()
    {
        // A swatch is marked selected by exact colour equality with _color.
        foreach (var b in Swatches.Children.OfType<Button>())
        {
            var selected = ((SolidColorBrush)b.Background).Color == _color;
            b.BorderBrush = selected ? Brushes.White : Frozen(Color.FromArgb(85, 234, 241, 255));
            b.BorderThickness = new Thickness(selected ? 2 : 1);
        }
    }

    // --- drawing ---
    private void StartDrawing(Point p)
    {
        if (_tool == "Text") { StartText(p); return; }
        var stroke = Frozen(_color);
        // The marker reuses the colour at partial alpha with a width of at least 12; thickness 3
        // gives max(12, 15) = 15.
        _current = _tool switch
        {
            "Pen" => new Polyline { Stroke = stroke, StrokeThickness = _thickness, Points = new PointCollection { p } },
            "Marker" => new Polyline
            {
                Stroke = Frozen(Color.FromArgb(112, _color.R, _color.G, _color.B)),
                StrokeThickness = Math.Max(12, _thickness * 5), // a wide translucent highlighter band
                Points = new PointCollection { p },
            },
            "Line" => new Line { Stroke = stroke, StrokeThickness = _thickness, X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y },
            "Arrow" => new Path { Stroke = stroke, Fill = stroke, StrokeThickness = _thickness },
            _ => new Rectangle { Stroke = stroke, StrokeThickness = _thickness, RadiusX = 2, RadiusY = 2 },
        };
        _current.StrokeLineJoin = PenLineJoin.Round;
        _current.StrokeStartLineCap = _current.StrokeEndLineCap = PenLineCap.Round;
        // Round joins and caps smooth freehand strokes. Shapes ignore hit testing so they never
        // take mouse input from the window's handlers.
        _current.IsHitTestVisible = false;
        Ink.Children.Add(_current);
        _dragStart = p;
        _mode = DragMode.Drawing;
        CaptureMouse();
        // Calling UpdateDrawing at once gives the shape geometry from the first point: the arrow
        // gets Data and the rectangle gets a position.
        UpdateDrawing(p);
    }

    private void UpdateDrawing(Point p)
    {
        switch (_current)
        {
            case Polyline pen:
                pen.Points.Add(p);
                break;
            case Line line:
                var snapped = SnapAngle(p);
                line.X2 = snapped.X; line.Y2 = snapped.Y;
                break;
            case Path arrow:
                arrow.Data = ArrowGeometry(_dragStart, SnapAngle(p), arrow.StrokeThickness);
                break;
            case Rectangle rect:
                // Rect(start, p) normalizes drags in any direction. The rectangle is placed
                // through Canvas attached properties.
                var r = new Rect(_dragStart, p);
                Canvas.SetLeft(rect, r.X); Canvas.SetTop(rect, r.Y);
                rect.Width = r.Width; rect.Height = r.Height;
                break;
        }
    }

    private void FinishDrawing()
    {
        if (_current is null) return;
        // A polyline with fewer than two points gets a second point from AddDot and is kept.
        // Lines, arrows and rectangles below the small size limits count as stray clicks.
        var tooSmall = _current switch
        {
            Polyline { Points.Count: < 2 } pen => AddDot(pen),
            Line l => Math.Abs(l.X2 - l.X1) + Math.Abs(l.Y2 - l.Y1) < 2,
            Path a => a.Data is null || a.Data.Bounds.Width + a.Data.Bounds.Height < 4,
            Rectangle r => r.Width < 2 || r.Height < 2, // stray click, no drag: nothing to keep
            _ => false,
        };
        // Dropped shapes leave Ink. Kept ones join _drawings so Undo and Render can see them.
        if (tooSmall) Ink.Children.Remove(_current);
        else _drawings.Add(_current);
        _current = null;
    }

    private static bool AddDot(Polyline line)
    {
        var a = line.Points[0];
        // The 0.1 offset gives the round caps a segment to draw on. Returning false means the
        // polyline is kept.
        line.Points.Add(new Point(a.X + 0.1, a.Y + 0.1)); // a click becomes a visible dot
        return false;
    }

    /// <summary>With Shift held, lines and arrows lock onto 45° increments.</summary>
    private Point SnapAngle(Point p)
    {
        // The drag angle is rounded to the nearest multiple of π/4 and the length is kept. For
        // dx=100 and dy=30 the angle is about 0.29 rad, which rounds to 0, giving a horizontal
        // point about 104.4 to the right.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return p;
        var dx = p.X - _dragStart.X;
        var dy = p.Y - _dragStart.Y;
        var step = Math.PI / 4;
        var angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        var length = Math.Sqrt(dx * dx + dy * dy);
        return new Point(_dragStart.X + length * Math.Cos(angle), _dragStart.Y + length * Math.Sin(angle));
    }

    /// <summary>Arrow from tail to tip: a round line with a filled head. Scales with stroke width.</summary>
    private static StreamGeometry ArrowGeometry(Point from, Point to, double thickness)
    {
        // The head length is at least 12 and grows to 4× the stroke width; thickness 5 gives 20.
        var head = Math.Max(12, thickness * 4);
        var (left, right) = Geometry.ArrowHead(
            from.X, from.Y, to.X, to.Y, head, 28);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // The shaft is an open, unfilled figure that ends at the midpoint between the head's
            // back corners rather than at the tip. The head is a closed, filled triangle starting
            // at the tip.
            var headBase = new Point((left.X + right.X) / 2, (left.Y + right.Y) / 2);
            g.BeginFigure(from, false, false);
            g.LineTo(headBase, true, false);            // shaft (stroked)
            g.BeginFigure(to, true, true);
            g.LineTo(new Point(left.X, left.Y), true, true);   // filled head triangle
            g.LineTo(new Point(right.X, right.Y), true, true);
        }
        // Freezing makes the geometry immutable; a new one is built on every mouse move.
        geometry.Freeze();
        return geometry;
    }

    private void StartText(Point p)
    {
        // The font grows with thickness: the default 3 gives 14 + 6 = 20.
        var size = 14 + _thickness * 2;
        _editor = new TextBox
        {
            Foreground = Frozen(_color),
            CaretBrush = Brushes.White,
            Background = Frozen(Color.FromArgb(85, 5, 8, 18)),
            BorderBrush = Frozen(Color.FromArgb(153, 234, 241, 255)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            FontSize = size,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
            MinWidth = 60,
            MinHeight = 0,
            AcceptsReturn = true,
        };
        // Text direction is checked again on every edit and flips to right-to-left when the
        // guessed language is "ar".
        _editor.TextChanged += (_, _) =>
        {
            if (_editor is not null)
                _editor.FlowDirection = TextTools.GuessLanguage(_editor.Text) == "ar"
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        };
        Canvas.SetLeft(_editor, p.X);
        // The box is shifted up by three quarters of the font size from the click; size 20 moves
        // it up by 15.
        Canvas.SetTop(_editor, p.Y - size * 0.75);
        // The editor lives in Layer, not Ink, so it is never clipped or rendered with the ink
        // until CommitText copies its text over.
        Layer.Children.Add(_editor);
        // Focus waits for Loaded, when the new box is part of the live tree.
        _editor.Loaded += (s, _) => Keyboard.Focus((TextBox)s);
    }

    /// <summary>Burns the typed text into the ink layer as a text block.</summary>
    private void CommitText()
    {
        var box = _editor;
        if (box is null) return;
        // _editor is cleared first, so every path below, including discarding blank text, leaves
        // no open editor.
        _editor = null;
        Layer.Children.Remove(box);
        Keyboard.Focus(this);
        if (string.IsNullOrWhiteSpace(box.Text)) return;

        var tb = new TextBlock
        {
            Text = box.Text,
            Foreground = box.Foreground,
            FontSize = box.FontSize,
            FontFamily = box.FontFamily,
            FlowDirection = box.FlowDirection,
            IsHitTestVisible = false,
        };
        // The +3 matches the box's 1 border plus 2 padding, so the committed text stays where it
        // was typed.
        Canvas.SetLeft(tb, Canvas.GetLeft(box) + 3);
        Canvas.SetTop(tb, Canvas.GetTop(box) + 3);
        Ink.Children.Add(tb);
        _drawings.Add(tb);
    }

    private void CancelText()
    {
        if (_editor is null) return;
        Layer.Children.Remove(_editor);
        _editor = null;
        Keyboard.Focus(this);
    }

    private void Undo()
    {
        // Undo closes an open editor before it touches committed drawings. With an empty list it
        // does nothing.
        if (_editor is not null) { CancelText(); return; }
        if (_drawings.Count > 0)
        {
            Ink.Children.Remove(_drawings[^1]);
            _drawings.RemoveAt(_drawings.Count - 1);
        }
    }

    // --- output ---
    private void Choose(SnapAction action)
    {
        if (!HasSelection) return;
        var rendered = Render();
        if (rendered is not null)
            Chosen?.Invoke(this, action, rendered.Value.png, rendered.Value.rect.Size);
    }

    private void Output(OverlayOutput output)
    {
        if (!HasSelection) return;
        var rendered = Render();
        if (rendered is not null)
            OutputRequested?.Invoke(this, output, rendered.Value.png);
    }

    /// <summary>
    /// PNG for the current selection: the raw crop when nothing was drawn, otherwise the
    /// captured frame with the ink layer composited on top.
    /// </summary>
    private (byte[] png, System.Drawing.Rectangle rect)? Render()
    {
        // Pending text is committed first so it appears in the output.
        CommitText();
        Ink.UpdateLayout(); // a text block committed just now is measured and arranged, or it renders empty
        var rect = ToPhysical(_selection);
        rect.Intersect(new System.Drawing.Rectangle(0, 0, _shot.Bounds.Width, _shot.Bounds.Height));
        // Null when the selection falls outside the frame once clipped. The callers then raise no
        // event.
        if (rect.Width <= 0 || rect.Height <= 0) return null;

        // With nothing drawn, the crop comes straight from the captured frame.
        if (_drawings.Count == 0) return (_shot.CropPng(rect), rect);

        var w = _shot.Bounds.Width;
        var h = _shot.Bounds.Height;
        // The DPI is chosen so a w×h pixel bitmap spans the whole window. A 2880-pixel frame in a
        // 1920-unit window gives 144 dpi, so one unit becomes 1.5 pixels.
        var scaleX = 96.0 * w / ActualWidth;
        var scaleY = 96.0 * h / ActualHeight;

        // Ink is rasterized aligned to the frame, then clipped to the selection.
        var inkBitmap = new RenderTargetBitmap(w, h, scaleX, scaleY, PixelFormats.Pbgra32);
        inkBitmap.Render(Ink);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            // Shifting by the crop origin puts the selection's top-left at (0,0). The final
            // bitmap, sized to the crop at 96 dpi where one unit is one pixel, cuts off everything
            // else.
            dc.PushTransform(new TranslateTransform(-rect.X, -rect.Y));
            dc.DrawImage(_shot.Source, new Rect(0, 0, w, h));
            dc.DrawImage(inkBitmap, new Rect(0, 0, w, h));
        }
        var final = new RenderTargetBitmap(rect.Width, rect.Height, 96, 96, PixelFormats.Pbgra32);
        final.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(final));
        using var ms = new System.IO.MemoryStream();
        encoder.Save(ms);
        return (ms.ToArray(), rect);
    }

    private void SelectFullScreen()
    {
        CommitText();
        // The whole window becomes the selection, with the bars shown as if a drag had just ended.
        _selection = new Rect(0, 0, ActualWidth, ActualHeight);
        Hint.Visibility = Visibility.Collapsed;
        UpdateSelectionVisuals();
        ShowBars();
    }

    // --- layout helpers ---
    private bool IsOverBars() =>
        (ActionBar.Visibility == Visibility.Visible && ActionBar.IsMouseOver)
        || (ToolBar.Visibility == Visibility.Visible && ToolBar.IsMouseOver);

    private void SetBarsVisible(bool visible)
    {
        ActionBar.Visibility = ToolBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private System.Drawing.Rectangle ToPhysical(Rect r)
    {
        if (r.IsEmpty) return System.Drawing.Rectangle.Empty;
        // The scale is pixels per window unit, with a floor of 1 on the divisor before layout. At
        // 2880 pixels over 1920 units, X = 100.4 becomes round(150.6) = 151.
        var sx = _shot.Bounds.Width / Math.Max(1.0, ActualWidth);
        var sy = _shot.Bounds.Height / Math.Max(1.0, ActualHeight);
        return new System.Drawing.Rectangle(
            (int)Math.Round(r.X * sx), (int)Math.Round(r.Y * sy),
            (int)Math.Round(r.Width * sx), (int)Math.Round(r.Height * sy));
    }

    private static Box ToBox(Rect r) => new(r.X, r.Y, r.Width, r.Height);
    private static Rect ToRect(Box b) => new(b.X, b.Y, b.Width, b.Height);

    private void UpdateSelectionVisuals()
    {
        var has = HasSelection;
        Selection.Visibility = SizeLabel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // Handles show only in selection mode and not while a new selection is being dragged.
        Handles.Visibility = has && _tool is null && _mode != DragMode.NewSelection
            ? Visibility.Visible : Visibility.Collapsed;
        // Ink is clipped to the selection so strokes outside it never show. With no selection the
        // empty clip hides all ink.
        Ink.Clip = has ? new RectangleGeometry(_selection) : System.Windows.Media.Geometry.Empty;

        if (has)
        {
            Canvas.SetLeft(Selection, _selection.X);
            Canvas.SetTop(Selection, _selection.Y);
            Selection.Width = _selection.Width;
            Selection.Height = _selection.Height;

            var px = ToPhysical(_selection);
            SizeText.Text = _tool is null
                ? $"{px.Width} × {px.Height}"
                : $"{px.Width} × {px.Height} · size {_thickness:0}";
            Canvas.SetLeft(SizeLabel, _selection.X);
            // The label sits 24 above the selection when there is room, and otherwise just inside
            // its top edge.
            Canvas.SetTop(SizeLabel, _selection.Y >= 24 ? _selection.Y - 24 : _selection.Y + 4);
            UpdateHandles();
        }
        UpdateDim();
    }

    private void UpdateHandles()
    {
        // The eight handle squares are built once. Their order matches the points below, clockwise
        // from the top-left corner.
        if (Handles.Children.Count == 0)
        {
            for (var i = 0; i < 8; i++)
                Handles.Children.Add(new Rectangle
                {
                    Width = 8, Height = 8, Fill = Brushes.White, RadiusX = 2, RadiusY = 2,
                    Stroke = Frozen(Color.FromRgb(91, 140, 255)), StrokeThickness = 1.5,
                });
        }
        var r = _selection;
        Point[] points =
        {
            r.TopLeft, new(r.X + r.Width / 2, r.Y), r.TopRight, new(r.Right, r.Y + r.Height / 2),
            r.BottomRight, new(r.X + r.Width / 2, r.Bottom), r.BottomLeft, new(r.X, r.Y + r.Height / 2),
        };
        for (var i = 0; i < 8; i++)
        {
            // The -4 offset centres each 8×8 square on its point.
            Canvas.SetLeft(Handles.Children[i], points[i].X - 4);
            Canvas.SetTop(Handles.Children[i], points[i].Y - 4);
        }
    }

    private void UpdateDim()
    {
        var full = new RectangleGeometry(new Rect(0, 0, Math.Max(ActualWidth, 1), Math.Max(ActualHeight, 1)));
        // The dim layer is the whole window minus a hole for the selection. The floor of 1 keeps
        // the geometry non-empty before layout.
        Dim.Data = HasSelection
            ? new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(_selection))
            : full;
    }

    private void ShowBars()
    {
        SetBarsVisible(true);
        // Layout is forced so the bars' actual sizes are known before they are placed.
        ActionBar.UpdateLayout();
        ToolBar.UpdateLayout();
        var barW = ActionBar.ActualWidth;
        var barH = ActionBar.ActualHeight;

        // Action bar sits below the selection, right-aligned, flipping above when space is short.
        var x = Math.Clamp(_selection.Right - barW, 8, Math.Max(8, ActualWidth - barW - 8));
        var y = _selection.Bottom + 10;
        if (y + barH >= ActualHeight - 8) y = _selection.Top - barH - 10;
        if (y < 8) y = Math.Max(8, _selection.Bottom - barH - 8);
        Canvas.SetLeft(ActionBar, x);
        Canvas.SetTop(ActionBar, y);

        // Tool bar sits beside the selection.
        var toolW = ToolBar.ActualWidth;
        var toolH = ToolBar.ActualHeight;
        // To the right of the selection if it fits, otherwise to the left, otherwise inside the
        // right edge.
        var tx = _selection.Right + 10 + toolW < ActualWidth - 8 ? _selection.Right + 10
            : _selection.Left - toolW - 10 > 8 ? _selection.Left - toolW - 10
            : Math.Max(8, _selection.Right - toolW - 8);
        var ty = Math.Clamp(_selection.Top, 8, Math.Max(8, ActualHeight - toolH - 8));
        Canvas.SetLeft(ToolBar, tx);
        Canvas.SetTop(ToolBar, ty);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The dim mask depends on the window's actual size, so it is rebuilt when the size
        // changes.
        UpdateDim();
    }

    private static readonly Brush ActiveToolBrush = Frozen(Color.FromRgb(43, 63, 115));

    /// <summary>
    /// Frozen brushes are immutable, so one instance can be shared.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private enum DragMode { None, NewSelection, EditSelection, Drawing }
}
