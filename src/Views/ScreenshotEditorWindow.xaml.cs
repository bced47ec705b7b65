/*
 * Shows a captured screenshot across the whole virtual desktop, lets the user drag out or adjust a
 * rectangular region, draw annotations inside it, and then copy, save or upload the result. Mouse
 * events on RootGrid drive a two-phase flow: while Selecting, a drag defines _selectionRect; once
 * Selected, the same events draw shapes with the current tool inside that rectangle, and eight
 * small handle borders resize it. UpdateSelectionVisuals turns _selectionRect and _state into the
 * border, size label, dimming, clip, handles and tool panel, and the code paths that change the
 * rectangle call it afterwards. Finished annotations are children of DrawingCanvas and are tracked
 * in _undoStack for undo. Copy, save and upload share RenderSelectionBitmap, which renders the
 * grid with the overlays hidden and crops the selection in device pixels; upload then writes it to
 * a temp file, sends it through the shared API client and opens a window with generated link
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using ImageBanUploader.Models;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views
{
    public partial class ScreenshotEditorWindow : Window
    {
        /// <summary>
        /// The two phases of the editor: before a region exists, and after one has been fixed and
        /// can be resized and annotated.
        /// </summary>
        private enum EditorState
        {
            Selecting,
            Selected
        }

        /// <summary>
        /// Annotation tools; None means clicks inside the selection draw nothing.
        /// </summary>
        private enum DrawTool
        {
            None,
            Pen,
            Line,
            Arrow,
            Rectangle,
            Marker,
            Text
        }

        /// <summary>
        /// The eight resize handles, listed clockwise from the top-left corner;
        /// EnsureHandlesCreated creates them in this order.
        /// </summary>
        private enum HandlePosition
        {
            TopLeft,
            Top,
            TopRight,
            Right,
            BottomRight,
            Bottom,
            BottomLeft,
            Left
        }

        /// <summary>
        /// The captured image shown as the background; annotations are separate elements drawn over
        /// it, so it is not changed by editing.
        /// </summary>
        private readonly BitmapSource _screenshot;
        /// <summary>
        /// Passed to the upload call; an empty key stops the upload with a warning before anything
        /// is rendered.
        /// </summary>
        private readonly string _secretKey;
        private readonly string _albumId;
        /// <summary>
        /// Used only to parent the codes window opened after a successful upload.
        /// </summary>
        private readonly Window? _ownerWindow;
        /// <summary>
        /// Optional region to preselect, in physical pixels of the virtual screen; converted to
        /// DIPs in OnSourceInitialized.
        /// </summary>
        private readonly Int32Rect? _initialWindowRegionPx;

        /// <summary>
        /// Device pixels per DIP, read in OnSourceInitialized; for example 1.5 on a 144 DPI
        /// display. It stays 1.0 if no presentation source is available.
        /// </summary>
        private double _dpiScale = 1.0;

        /// <summary>
        /// Starts as Selecting and becomes Selected when a drag of at least 4x4 DIPs is released or
        /// an initial region is given; nothing in this class sets it back to Selecting.
        /// </summary>
        private EditorState _state = EditorState.Selecting;
        private DrawTool _currentTool = DrawTool.None;
        private Color _currentColor = Colors.Red;
        /// <summary>
        /// Selection in RootGrid coordinates (DIPs); Rect.Empty means nothing is selected yet.
        /// </summary>
        private Rect _selectionRect = Rect.Empty;
        /// <summary>
        /// Anchor corner and flag for a selection drag in progress; the rectangle is rebuilt from
        /// the anchor on every mouse move.
        /// </summary>
        private Point _selectionStartPoint;
        private bool _isDraggingSelection;

        /// <summary>
        /// Filled lazily by EnsureHandlesCreated, one border per HandlePosition.
        /// </summary>
        private readonly Dictionary<HandlePosition, FrameworkElement> _handles = new();
        private HandlePosition? _activeHandle;
        private bool _isResizingHandle;

        /// <summary>
        /// State of the annotation currently being drawn; the element is already on DrawingCanvas
        /// but joins _undoStack only on mouse release.
        /// </summary>
        private bool _isDrawingShape;
        private Point _drawStartPoint;
        private UIElement? _currentShapeElement;

        /// <summary>
        /// Finished shapes and committed text blocks, oldest first; undo removes from the end.
        /// </summary>
        private readonly List<UIElement> _undoStack = new();

        /// <summary>
        /// Stores the arguments and shows the screenshot as background. The grid mouse handlers are
        /// attached with +=, so they do not run for events a child element has already marked
        /// handled, such as a press on a resize handle.
        /// </summary>
        public ScreenshotEditorWindow(BitmapSource screenshot, string secretKey, string albumId, Window? ownerWindow = null, Int32Rect? initialWindowRegionPx = null)
        {
            InitializeComponent();
            _screenshot = screenshot;
            _secretKey = secretKey;
            _albumId = albumId;
            _ownerWindow = ownerWindow;
            _initialWindowRegionPx = initialWindowRegionPx;
            BackgroundImage.Source = _screenshot;

            RootGrid.MouseLeftButtonDown += RootGrid_MouseLeftButtonDown;
            RootGrid.MouseMove += RootGrid_MouseMove;
            RootGrid.MouseLeftButtonUp += RootGrid_MouseLeftButtonUp;
        }

        /// <summary>
        /// The window's presentation source, and with it the DPI transform, only exists once the
        /// native window has been created, so sizing and DPI-dependent conversion happen here
        /// rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var source = PresentationSource.FromVisual(this);
            // M11 is the horizontal device scale; it is used for both axes everywhere below.
            _dpiScale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            var fromDevice = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;

            var virtualBounds = ScreenCaptureService.GetVirtualScreenBoundsPx();
            // Moves the window to the virtual desktop's origin in DIPs, which may be negative when
            // a monitor sits left of or above the primary one.
            var topLeft = fromDevice.Transform(new Point(virtualBounds.X, virtualBounds.Y));
            // The pixel width and height go through the same transform as a point, which scales
            // them to DIPs; for example 3840x2160 px at scale 1.5 gives a 2560x1440 window.
            var bottomRight = fromDevice.Transform(new Point(virtualBounds.Width, virtualBounds.Height));

            Left = topLeft.X;
            Top = topLeft.Y;
            Width = bottomRight.X;
            Height = bottomRight.Y;

            // A preselected region is shifted to be relative to the window origin and scaled to
            // DIPs; e.g. region X 100 with virtual X -1920 at scale 1.25 gives (100 + 1920) / 1.25
            // = 1616. Setting Selected here makes the handles and tools appear on the first
            // render.
            if (_initialWindowRegionPx is Int32Rect region)
            {
                _selectionRect = new Rect(
                    (region.X - virtualBounds.X) / _dpiScale,
                    (region.Y - virtualBounds.Y) / _dpiScale,
                    region.Width / _dpiScale,
                    region.Height / _dpiScale);
                _state = EditorState.Selected;
            }
        }

        /// <summary>
        /// RootGrid's ActualWidth and ActualHeight, used by the dimming and panel placement, only
        /// hold real values after layout, so the first visuals are drawn here.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            UpdateSelectionVisuals();
        }

        /// <summary>
        /// Escape anywhere closes the editor without producing output.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseEditor();
            }
        }

        /// <summary>
        /// Shared exit used by Escape, the close button and the copy, save and upload actions after
        /// they finish.
        /// </summary>
        private void CloseEditor()
        {
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseEditor();
        }

        /// <summary>
        /// Three outcomes: in Selecting a new selection drag starts; in Selected with a drawing
        /// tool a shape or text box starts at the click; otherwise the click is ignored.
        /// </summary>
        private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_state == EditorState.Selecting)
            {
                _selectionStartPoint = e.GetPosition(RootGrid);
                // A new press discards any previous attempt and starts from a zero-size rectangle
                // at the pointer.
                _selectionRect = new Rect(_selectionStartPoint, new Size(0, 0));
                _isDraggingSelection = true;
                CursorHintLabel.Visibility = Visibility.Collapsed;
                // Capturing the mouse keeps move and release events coming to RootGrid while the
                // drag passes over other elements.
                RootGrid.CaptureMouse();
                UpdateSelectionVisuals();
                e.Handled = true;
                return;
            }

            if (_currentTool == DrawTool.None)
            {
                return;
            }

            Point clickPos = e.GetPosition(RootGrid);
            // Clicks outside the selection do not start a shape, so annotations always begin
            // inside the region that will be cropped.
            if (!_selectionRect.Contains(clickPos))
            {
                return;
            }

            // Text does not use the drag path; it opens an editable box that commits on its own.
            if (_currentTool == DrawTool.Text)
            {
                StartTextInput(clickPos);
                e.Handled = true;
                return;
            }

            _isDrawingShape = true;
            _drawStartPoint = clickPos;
            _currentShapeElement = CreateShapeForCurrentTool(clickPos);
            // The shape is added before the first move so it is visible while drawing; it enters
            // _undoStack only in the mouse-up handler.
            DrawingCanvas.Children.Add(_currentShapeElement);
            RootGrid.CaptureMouse();
            e.Handled = true;
        }

        private void RootGrid_MouseMove(object sender, MouseEventArgs e)
        {
            Point current = e.GetPosition(RootGrid);

            // The hint label follows the pointer only before the first press; the press collapses
            // it.
            if (_state == EditorState.Selecting && !_isDraggingSelection)
            {
                PositionCursorHint(current);
            }

            if (_isDraggingSelection)
            {
                // Normalises the anchor and current point into a rectangle with non-negative size,
                // so the drag can go in any direction; e.g. anchor (200,150), pointer (120,300)
                // gives x 120, y 150, w 80, h 150.
                double x = Math.Min(_selectionStartPoint.X, current.X);
                double y = Math.Min(_selectionStartPoint.Y, current.Y);
                double w = Math.Abs(current.X - _selectionStartPoint.X);
                double h = Math.Abs(current.Y - _selectionStartPoint.Y);
                _selectionRect = new Rect(x, y, w, h);
                UpdateSelectionVisuals();
                return;
            }

            if (_isDrawingShape && _currentShapeElement != null)
            {
                // After the selection is fixed, moves only reshape the element started by the last
                // press.
                UpdateShapeGeometry(_currentShapeElement, _drawStartPoint, current);
            }
        }

        private void PositionCursorHint(Point pos)
        {
            // Measuring with infinite space yields the label's natural size even while it is
            // collapsed.
            CursorHintLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = CursorHintLabel.DesiredSize;

            // Places the label below and right of the pointer, flipping to the other side if it
            // would leave the grid; e.g. pointer X 1900, label width 120, grid width 1920: 1918 +
            // 120 exceeds 1920, so x becomes 1900 - 18 - 120 = 1762.
            double x = pos.X + 18;
            if (x + size.Width > RootGrid.ActualWidth)
            {
                x = pos.X - 18 - size.Width;
            }
            double y = pos.Y + 22;
            if (y + size.Height > RootGrid.ActualHeight)
            {
                y = pos.Y - 22 - size.Height;
            }

            // Clamped at 0 so a flipped label near the top or left edge stays on screen.
            Canvas.SetLeft(CursorHintLabel, Math.Max(0, x));
            Canvas.SetTop(CursorHintLabel, Math.Max(0, y));
            CursorHintLabel.Visibility = Visibility.Visible;
        }

        private void RootGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingSelection)
            {
                _isDraggingSelection = false;
                RootGrid.ReleaseMouseCapture();

                // A release smaller than 4 DIPs in either direction counts as a click: the
                // selection is cleared and the state stays Selecting, so the next press starts
                // again.
                if (_selectionRect.Width < 4 || _selectionRect.Height < 4)
                {
                    _selectionRect = Rect.Empty;
                    UpdateSelectionVisuals();
                    return;
                }

                // From here on, presses draw annotations instead of redefining the selection; only
                // the handles can change the region.
                _state = EditorState.Selected;
                UpdateSelectionVisuals();
                return;
            }

            if (_isDrawingShape)
            {
                _isDrawingShape = false;
                RootGrid.ReleaseMouseCapture();

                if (_currentShapeElement != null)
                {
                    // A shape enters the undo list even if the pointer never moved, leaving a
                    // zero-size element that undo can still remove.
                    _undoStack.Add(_currentShapeElement);
                    _currentShapeElement = null;
                }
            }
        }

        /// <summary>
        /// Handles are created once, on the first transition to Selected, and reused afterwards;
        /// later calls return immediately.
        /// </summary>
        private void EnsureHandlesCreated()
        {
            if (_handles.Count > 0)
            {
                return;
            }

            foreach (HandlePosition pos in Enum.GetValues<HandlePosition>())
            {
                var handle = new Border
                {
                    Width = 8,
                    Height = 8,
                    Background = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Cursor = GetCursorForHandle(pos),
                    Tag = pos
                };
                handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                handle.MouseMove += Handle_MouseMove;
                handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
                // Handles live on SelectionCanvas, which RenderSelectionBitmap hides, so they
                // never appear in the output.
                SelectionCanvas.Children.Add(handle);
                _handles[pos] = handle;
            }
        }

        /// <summary>
        /// Corners get diagonal resize cursors, top and bottom vertical, and the remaining Left and
        /// Right horizontal.
        /// </summary>
        private static Cursor GetCursorForHandle(HandlePosition pos)
        {
            return pos switch
            {
                HandlePosition.TopLeft or HandlePosition.BottomRight => Cursors.SizeNWSE,
                HandlePosition.TopRight or HandlePosition.BottomLeft => Cursors.SizeNESW,
                HandlePosition.Top or HandlePosition.Bottom => Cursors.SizeNS,
                _ => Cursors.SizeWE
            };
        }

        /// <summary>
        /// Marking the press handled keeps RootGrid's handler from also starting a shape draw, and
        /// capturing the handle routes the following moves to it.
        /// </summary>
        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not HandlePosition pos)
            {
                return;
            }

            _activeHandle = pos;
            _isResizingHandle = true;
            element.CaptureMouse();
            e.Handled = true;
        }

        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizingHandle || _activeHandle == null)
            {
                return;
            }

            // The position is taken relative to RootGrid so it is in the same coordinates as
            // _selectionRect.
            Point pos = e.GetPosition(RootGrid);
            UpdateSelectionFromHandleDrag(_activeHandle.Value, pos);
            UpdateSelectionVisuals();
        }

        private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                element.ReleaseMouseCapture();
            }
            _isResizingHandle = false;
            _activeHandle = null;
            e.Handled = true;
        }

        /// <summary>
        /// Moves only the edges belonging to the dragged handle and keeps the others, then clamps
        /// to the grid and enforces a minimum size.
        /// </summary>
        private void UpdateSelectionFromHandleDrag(HandlePosition pos, Point current)
        {
            double left = _selectionRect.Left;
            double top = _selectionRect.Top;
            double right = _selectionRect.Right;
            double bottom = _selectionRect.Bottom;

            switch (pos)
            {
                case HandlePosition.TopLeft:
                    left = current.X;
                    top = current.Y;
                    break;
                case HandlePosition.Top:
                    top = current.Y;
                    break;
                case HandlePosition.TopRight:
                    right = current.X;
                    top = current.Y;
                    break;
                case HandlePosition.Right:
                    right = current.X;
                    break;
                case HandlePosition.BottomRight:
                    right = current.X;
                    bottom = current.Y;
                    break;
                case HandlePosition.Bottom:
                    bottom = current.Y;
                    break;
                case HandlePosition.BottomLeft:
                    left = current.X;
                    bottom = current.Y;
                    break;
                case HandlePosition.Left:
                    left = current.X;
                    break;
            }

            // Clamping keeps every edge inside the grid, so the selection cannot be dragged off
            // the window.
            left = Math.Clamp(left, 0, RootGrid.ActualWidth);
            top = Math.Clamp(top, 0, RootGrid.ActualHeight);
            right = Math.Clamp(right, 0, RootGrid.ActualWidth);
            bottom = Math.Clamp(bottom, 0, RootGrid.ActualHeight);

            // x and y take the smaller edges and w and h the larger ones, so dragging a handle
            // past the opposite edge flips the rectangle rather than giving a negative size; e.g.
            // dragging Left from 100 to 300 with right at 250 gives x 250, w 300, a width of 50.
            double x = Math.Min(left, right);
            double y = Math.Min(top, bottom);
            double w = Math.Max(left, right);
            double h = Math.Max(top, bottom);

            // Under 10 DIPs in either direction the update is dropped and the previous rectangle
            // stays, so resizing stops at that minimum.
            if (w - x < 10 || h - y < 10)
            {
                return;
            }

            // Built from two corner points because w and h hold the far edges, not a width and
            // height.
            _selectionRect = new Rect(new Point(x, y), new Point(w, h));
        }

        /// <summary>
        /// Redraws every overlay from _selectionRect and _state; it runs on each drag move, handle
        /// move and state change.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            // With no usable selection the whole screen is lightly dimmed, the hint shows, and the
            // border, label, tools, palette and any handles are hidden.
            if (_selectionRect.IsEmpty || _selectionRect.Width <= 0 || _selectionRect.Height <= 0)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                SizeLabel.Visibility = Visibility.Collapsed;
                ToolPanel.Visibility = Visibility.Collapsed;
                ColorPalette.Visibility = Visibility.Collapsed;
                HintBorder.Visibility = Visibility.Visible;
                DimEverything();

                foreach (var handle in _handles.Values)
                {
                    handle.Visibility = Visibility.Collapsed;
                }
                return;
            }

            SelectionBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, _selectionRect.Left);
            Canvas.SetTop(SelectionBorder, _selectionRect.Top);
            SelectionBorder.Width = _selectionRect.Width;
            SelectionBorder.Height = _selectionRect.Height;

            // The label shows the size in DIPs truncated toward zero, not in device pixels; a
            // 199.7-wide selection reads 199.
            SizeLabelText.Text = $"{(int)_selectionRect.Width}x{(int)_selectionRect.Height}";
            SizeLabel.Visibility = Visibility.Visible;
            Canvas.SetLeft(SizeLabel, _selectionRect.Left);
            // The label sits 24 DIPs above the selection and is pinned to the top edge when there
            // is no room.
            Canvas.SetTop(SizeLabel, Math.Max(0, _selectionRect.Top - 24));

            // Clipping hides any part of an annotation outside the selection, including after the
            // selection is later shrunk.
            DrawingCanvas.Clip = new RectangleGeometry(_selectionRect);
            UpdateDimOverlay();

            // During the initial drag only the border, label and dimming update; handles and tools
            // appear once the state is Selected.
            if (_state == EditorState.Selected)
            {
                CursorHintLabel.Visibility = Visibility.Collapsed;
                EnsureHandlesCreated();
                PositionHandles();
                foreach (var handle in _handles.Values)
                {
                    handle.Visibility = Visibility.Visible;
                }
                PositionPanels();
            }
            else
            {
                foreach (var handle in _handles.Values)
                {
                    handle.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void PositionHandles()
        {
            // Centres a handle on the given point; an 8x8 handle at (100,50) is placed at (96,46).
            void Place(HandlePosition pos, double x, double y)
            {
                if (!_handles.TryGetValue(pos, out var element))
                {
                    return;
                }
                Canvas.SetLeft(element, x - element.Width / 2);
                Canvas.SetTop(element, y - element.Height / 2);
            }

            Rect r = _selectionRect;
            Place(HandlePosition.TopLeft, r.Left, r.Top);
            Place(HandlePosition.Top, r.Left + r.Width / 2, r.Top);
            Place(HandlePosition.TopRight, r.Right, r.Top);
            Place(HandlePosition.Right, r.Right, r.Top + r.Height / 2);
            Place(HandlePosition.BottomRight, r.Right, r.Bottom);
            Place(HandlePosition.Bottom, r.Left + r.Width / 2, r.Bottom);
            Place(HandlePosition.BottomLeft, r.Left, r.Bottom);
            Place(HandlePosition.Left, r.Left, r.Top + r.Height / 2);
        }

        /// <summary>
        /// Puts the tool panel 8 DIPs right of the selection, or 8 DIPs left of it if it would
        /// overflow the grid, aligned with the selection top but moved up when it would run past
        /// the bottom.
        /// </summary>
        private void PositionPanels()
        {
            Rect r = _selectionRect;

            ToolPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size toolSize = ToolPanel.DesiredSize;
            double toolX = r.Right + 8;
            if (toolX + toolSize.Width > RootGrid.ActualWidth)
            {
                toolX = Math.Max(0, r.Left - 8 - toolSize.Width);
            }
            double toolY = r.Top;
            if (toolY + toolSize.Height > RootGrid.ActualHeight)
            {
                toolY = Math.Max(0, RootGrid.ActualHeight - toolSize.Height);
            }
            ToolPanel.Margin = new Thickness(toolX, toolY, 0, 0);
            ToolPanel.Visibility = Visibility.Visible;

            // Once tools are visible, the initial instructions hint is hidden.
            HintBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The no-selection dim uses a lighter alpha (90) than the surround of an active selection
        /// (140).
        /// </summary>
        private void DimEverything()
        {
            // The canvas is cleared and rebuilt on every call, so old dim rectangles never
            // accumulate.
            DimCanvas.Children.Clear();
            var brush = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
            AddDimRect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight, brush);
        }

        private void UpdateDimOverlay()
        {
            DimCanvas.Children.Clear();
            Rect r = _selectionRect;
            double w = RootGrid.ActualWidth;
            double h = RootGrid.ActualHeight;

            var brush = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));

            // Four bands cover everything outside the selection: full-width strips above and
            // below, and left and right strips the height of the selection.
            AddDimRect(0, 0, w, r.Top, brush);
            AddDimRect(0, r.Bottom, w, h - r.Bottom, brush);
            AddDimRect(0, r.Top, r.Left, r.Height, brush);
            AddDimRect(r.Right, r.Top, w - r.Right, r.Height, brush);
        }

        private void AddDimRect(double x, double y, double width, double height, Brush brush)
        {
            // Skips bands with no area, such as the top band when the selection touches the top
            // edge.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var rect = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = brush,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            DimCanvas.Children.Add(rect);
        }

        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton button)
            {
                return;
            }

            // The toggle buttons are made mutually exclusive here by unchecking all but the
            // clicked one.
            ToggleButton[] all = { PenToolButton, LineToolButton, ArrowToolButton, RectangleToolButton, MarkerToolButton, TextToolButton };
            foreach (var b in all)
            {
                if (!ReferenceEquals(b, button))
                {
                    b.IsChecked = false;
                }
            }

            // Clicking the active tool again unchecks it and returns to no tool, so clicks inside
            // the selection stop drawing.
            if (button.IsChecked != true)
            {
                _currentTool = DrawTool.None;
                return;
            }

            if (ReferenceEquals(button, PenToolButton))
            {
                _currentTool = DrawTool.Pen;
            }
            else if (ReferenceEquals(button, LineToolButton))
            {
                _currentTool = DrawTool.Line;
            }
            else if (ReferenceEquals(button, ArrowToolButton))
            {
                _currentTool = DrawTool.Arrow;
            }
            else if (ReferenceEquals(button, RectangleToolButton))
            {
                _currentTool = DrawTool.Rectangle;
            }
            else if (ReferenceEquals(button, MarkerToolButton))
            {
                _currentTool = DrawTool.Marker;
            }
            else if (ReferenceEquals(button, TextToolButton))
            {
                _currentTool = DrawTool.Text;
            }
            else
            {
                _currentTool = DrawTool.None;
            }
        }

        private UIElement CreateShapeForCurrentTool(Point start)
        {
            // A new brush per shape means later colour changes do not recolour existing
            // annotations.
            var brush = new SolidColorBrush(_currentColor);

            switch (_currentTool)
            {
                case DrawTool.Pen:
                    var polyline = new Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = 3,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };
                    polyline.Points.Add(start);
                    return polyline;

                case DrawTool.Marker:
                    // The marker is a wide, translucent polyline so underlying content stays
                    // readable.
                    var markerPolyline = new Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = 14,
                        Opacity = 0.35,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };
                    markerPolyline.Points.Add(start);
                    return markerPolyline;

                case DrawTool.Line:
                    var line = new Line
                    {
                        X1 = start.X,
                        Y1 = start.Y,
                        X2 = start.X,
                        Y2 = start.Y,
                        Stroke = brush,
                        StrokeThickness = 3
                    };
                    return line;

                case DrawTool.Arrow:
                    // The arrow is a small canvas holding the shaft at index 0 and the head at
                    // index 1; UpdateArrow relies on this order.
                    var container = new Canvas();
                    var arrowLine = new Line
                    {
                        X1 = start.X,
                        Y1 = start.Y,
                        X2 = start.X,
                        Y2 = start.Y,
                        Stroke = brush,
                        StrokeThickness = 3
                    };
                    var arrowHead = new Polygon
                    {
                        Fill = brush
                    };
                    container.Children.Add(arrowLine);
                    container.Children.Add(arrowHead);
                    return container;

                case DrawTool.Rectangle:
                    var rect = new Rectangle
                    {
                        Stroke = brush,
                        StrokeThickness = 2,
                        Fill = Brushes.Transparent
                    };
                    // The rectangle starts with zero size at the press point and is resized on
                    // each move.
                    Canvas.SetLeft(rect, start.X);
                    Canvas.SetTop(rect, start.Y);
                    rect.Width = 0;
                    rect.Height = 0;
                    return rect;

                default:
                    return new Polyline();
            }
        }

        private void UpdateShapeGeometry(UIElement element, Point start, Point current)
        {
            switch (element)
            {
                // Freehand tools append one point per mouse move event, so the stroke detail
                // depends on how often moves arrive.
                case Polyline polyline when _currentTool == DrawTool.Pen || _currentTool == DrawTool.Marker:
                    polyline.Points.Add(current);
                    break;

                case Line line:
                    line.X2 = current.X;
                    line.Y2 = current.Y;
                    break;

                case Canvas container when _currentTool == DrawTool.Arrow:
                    UpdateArrow(container, start, current);
                    break;

                case Rectangle rect:
                    // Like the selection drag, the rectangle is normalised so it can be drawn in
                    // any direction.
                    double x = Math.Min(start.X, current.X);
                    double y = Math.Min(start.Y, current.Y);
                    Canvas.SetLeft(rect, x);
                    Canvas.SetTop(rect, y);
                    rect.Width = Math.Abs(current.X - start.X);
                    rect.Height = Math.Abs(current.Y - start.Y);
                    break;
            }
        }

        private static void UpdateArrow(Canvas container, Point start, Point end)
        {
            // Returns without changes if the container does not hold a line followed by a polygon.
            if (container.Children.Count < 2 ||
                container.Children[0] is not Line arrowLine ||
                container.Children[1] is not Polygon arrowHead)
            {
                return;
            }

            arrowLine.X1 = start.X;
            arrowLine.Y1 = start.Y;
            arrowLine.X2 = end.X;
            arrowLine.Y2 = end.Y;

            // Below one DIP the direction cannot be normalised meaningfully, so the head is
            // cleared until the pointer moves further.
            Vector direction = end - start;
            double length = direction.Length;
            if (length < 1)
            {
                arrowHead.Points = new PointCollection();
                return;
            }

            // The head is a triangle whose tip is the end point and whose base lies 14 DIPs back
            // along the shaft, 6 DIPs to each side; e.g. start (0,0), end (100,0) gives base
            // (86,0) and corners (86,6) and (86,-6).
            direction.Normalize();
            Vector perpendicular = new Vector(-direction.Y, direction.X);
            const double headLength = 14;
            const double headWidth = 6;
            Point basePoint = end - direction * headLength;
            Point left = basePoint + perpendicular * headWidth;
            Point right = basePoint - perpendicular * headWidth;
            arrowHead.Points = new PointCollection { end, left, right };
        }

        /// <summary>
        /// Places an editable box at the click; committing turns it into a read-only TextBlock and
        /// only that block joins _undoStack.
        /// </summary>
        private void StartTextInput(Point canvasPos)
        {
            var textBox = new TextBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(_currentColor),
                Foreground = new SolidColorBrush(_currentColor),
                FontSize = 18,
                MinWidth = 60,
                AcceptsReturn = false
            };

            Canvas.SetLeft(textBox, canvasPos.X);
            Canvas.SetTop(textBox, canvasPos.Y);
            DrawingCanvas.Children.Add(textBox);
            // Focusing at once lets typing start immediately, and losing focus later commits the
            // text.
            textBox.Focus();

            // Shared between the commit and cancel paths so whichever runs first wins; a LostFocus
            // after Enter or Escape has already removed the box does nothing.
            bool finished = false;
            void Finish()
            {
                if (finished)
                {
                    return;
                }
                finished = true;
                DrawingCanvas.Children.Remove(textBox);

                // Empty or whitespace-only text leaves nothing behind; otherwise the block reuses
                // the box's brush and font size at the same position.
                if (!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    var tb = new TextBlock
                    {
                        Text = textBox.Text,
                        Foreground = textBox.Foreground,
                        FontSize = textBox.FontSize
                    };
                    Canvas.SetLeft(tb, canvasPos.X);
                    Canvas.SetTop(tb, canvasPos.Y);
                    DrawingCanvas.Children.Add(tb);
                    _undoStack.Add(tb);
                }
            }

            textBox.LostFocus += (_, _) => Finish();
            // Enter commits and Escape discards; marking them handled stops the key from bubbling
            // to ancestor KeyDown handlers.
            textBox.KeyDown += (_, keyArgs) =>
            {
                if (keyArgs.Key == Key.Enter)
                {
                    Finish();
                    keyArgs.Handled = true;
                }
                else if (keyArgs.Key == Key.Escape)
                {
                    if (finished)
                    {
                        return;
                    }
                    finished = true;
                    DrawingCanvas.Children.Remove(textBox);
                    keyArgs.Handled = true;
                }
            };
        }

        /// <summary>
        /// Toggles the palette: a click while it is open closes it without changing the colour.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (ColorPalette.Visibility == Visibility.Visible)
            {
                ColorPalette.Visibility = Visibility.Collapsed;
                return;
            }

            // The swatches are built on first open and reused afterwards.
            if (ColorPaletteGrid.Children.Count == 0)
            {
                Color[] colors =
                {
                    Colors.Red, Colors.Orange, Colors.Yellow, Colors.LimeGreen,
                    Colors.DeepSkyBlue, Colors.Blue, Colors.Black, Colors.White
                };

                foreach (var color in colors)
                {
                    var swatch = new Border
                    {
                        Width = 20,
                        Height = 20,
                        Margin = new Thickness(2),
                        Background = new SolidColorBrush(color),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    // Picking a swatch sets the colour for shapes and text created afterwards,
                    // updates the button's swatch and closes the palette.
                    swatch.MouseLeftButtonDown += (_, _) =>
                    {
                        _currentColor = color;
                        ColorSwatch.Background = new SolidColorBrush(color);
                        ColorPalette.Visibility = Visibility.Collapsed;
                    };
                    ColorPaletteGrid.Children.Add(swatch);
                }
            }

            ColorPalette.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The palette opens 4 DIPs to the right of the colour button, at the button's top, in
            // RootGrid coordinates.
            Point pos = ColorButton.TranslatePoint(new Point(ColorButton.ActualWidth + 4, 0), RootGrid);
            ColorPalette.Margin = new Thickness(pos.X, pos.Y, 0, 0);
            ColorPalette.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes the most recently finished annotation; with an empty list the click does
        /// nothing.
        /// </summary>
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0)
            {
                return;
            }

            UIElement last = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            DrawingCanvas.Children.Remove(last);
        }

        /// <summary>
        /// Renders what the user sees (screenshot plus annotations) without editor chrome, then
        /// crops the selection at device resolution.
        /// </summary>
        private BitmapSource RenderSelectionBitmap()
        {
            Visibility prevTool = ToolPanel.Visibility;
            Visibility prevPalette = ColorPalette.Visibility;
            Visibility prevSelection = SelectionCanvas.Visibility;
            Visibility prevDim = DimCanvas.Visibility;
            Visibility prevHint = HintBorder.Visibility;

            // Hidden rather than Collapsed keeps the layout unchanged, so the content does not
            // shift before rendering.
            ToolPanel.Visibility = Visibility.Hidden;
            ColorPalette.Visibility = Visibility.Hidden;
            SelectionCanvas.Visibility = Visibility.Hidden;
            DimCanvas.Visibility = Visibility.Hidden;
            HintBorder.Visibility = Visibility.Hidden;

            // Forces layout so the render reflects the hidden overlays.
            RootGrid.UpdateLayout();

            try
            {
                // The grid size is converted to device pixels; at scale 1.25 a 1536x864 DIP grid
                // becomes 1920x1080.
                int fullWidth = Math.Max(1, (int)Math.Round(RootGrid.ActualWidth * _dpiScale));
                int fullHeight = Math.Max(1, (int)Math.Round(RootGrid.ActualHeight * _dpiScale));
                // Rendering at 96 times the scale as DPI maps each DIP onto _dpiScale pixels, so
                // the output matches the screenshot's resolution.
                var rtb = new RenderTargetBitmap(fullWidth, fullHeight, 96 * _dpiScale, 96 * _dpiScale, PixelFormats.Pbgra32);
                rtb.Render(RootGrid);

                // The crop is the selection scaled to pixels and rounded; at scale 1.5 a selection
                // X of 100.4 becomes 151.
                int cropX = (int)Math.Round(_selectionRect.X * _dpiScale);
                int cropY = (int)Math.Round(_selectionRect.Y * _dpiScale);
                int cropW = Math.Max(1, (int)Math.Round(_selectionRect.Width * _dpiScale));
                int cropH = Math.Max(1, (int)Math.Round(_selectionRect.Height * _dpiScale));
                // Shrinks the crop so it never extends beyond the rendered bitmap, keeping at
                // least one pixel.
                cropW = Math.Max(1, Math.Min(cropW, rtb.PixelWidth - cropX));
                cropH = Math.Max(1, Math.Min(cropH, rtb.PixelHeight - cropY));

                var cropped = new CroppedBitmap(rtb, new Int32Rect(cropX, cropY, cropW, cropH));
                // Frozen so the bitmap is immutable before it is handed to the clipboard, encoder
                // or upload.
                cropped.Freeze();
                return cropped;
            }
            finally
            {
                // Restored in finally so the editor overlays return even if rendering throws.
                ToolPanel.Visibility = prevTool;
                ColorPalette.Visibility = prevPalette;
                SelectionCanvas.Visibility = prevSelection;
                DimCanvas.Visibility = prevDim;
                HintBorder.Visibility = prevHint;
            }
        }

        /// <summary>
        /// Encodes as PNG; File.Create overwrites an existing file at the path.
        /// </summary>
        private static void SaveBitmapToFile(BitmapSource bitmap, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a selection nothing happens; Rect.Empty has a negative width, so it fails
            // this check too.
            if (_selectionRect.Width <= 0 || _selectionRect.Height <= 0)
            {
                return;
            }

            BitmapSource bitmap = RenderSelectionBitmap();
            // The editor closes straight after copying.
            Clipboard.SetImage(bitmap);
            CloseEditor();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionRect.Width <= 0 || _selectionRect.Height <= 0)
            {
                return;
            }

            // If the dialog is cancelled, the rendered bitmap is discarded and the editor stays
            // open.
            BitmapSource bitmap = RenderSelectionBitmap();
            var dialog = new SaveFileDialog
            {
                Filter = "PNG изображение|*.png",
                FileName = $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            };

            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    SaveBitmapToFile(bitmap, dialog.FileName);
                }
                catch (Exception ex)
                {
                    // On a write failure the error is shown and the editor stays open so the user
                    // can try another path.
                    MessageBox.Show(this, "Не удалось сохранить файл: " + ex.Message, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                CloseEditor();
            }
        }

        /// <summary>
        /// Renders, saves to a temp file, uploads, copies the returned link, then closes and shows
        /// the codes window. Error paths re-enable the button and keep the editor open; the temp
        /// file is removed in every case.
        /// </summary>
        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionRect.Width <= 0 || _selectionRect.Height <= 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(_secretKey))
            {
                MessageBox.Show(this, "Сначала задайте Secret Key в настройках.", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BitmapSource bitmap = RenderSelectionBitmap();
            // Disabled during the await to block a second upload from repeated clicks.
            UploadButton.IsEnabled = false;

            // The GUID in N format adds 32 hex digits, giving a file name unique to this upload.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"imageban_screenshot_{Guid.NewGuid():N}.png");
            try
            {
                SaveBitmapToFile(bitmap, tempPath);

                // The third tuple element is not used here.
                var (image, error, _) = await ServiceLocator.ApiClient.UploadFileAsync(tempPath, _secretKey, albumId: _albumId);

                // An API error leaves the editor open for another try; the finally block still
                // deletes the temp file.
                if (error != null)
                {
                    MessageBox.Show(this, "Ошибка загрузки: " + error, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
                    UploadButton.IsEnabled = true;
                    return;
                }

                SelectedFileItem? item = null;
                if (image != null)
                {
                    // Clipboard exceptions are swallowed so a busy clipboard does not fail an
                    // upload that already succeeded.
                    if (image.Link != null)
                    {
                        try
                        {
                            System.Windows.Clipboard.SetText(image.Link);
                        }
                        catch
                        {
                        }
                    }

                    // Built before the finally block deletes the temp file, because the local
                    // thumbnail is read from it.
                    item = BuildCodesItem(image, tempPath);
                }

                // The editor closes before the codes window opens, so that window no longer
                // depends on it.
                CloseEditor();

                if (item != null)
                {
                    try
                    {
                        var codesWindow = new CodesWindow(item, "Скриншот");
                        // Owner is set only while the owner window still has a presentation
                        // source, i.e. is shown and not closed; otherwise the codes window is
                        // centred on screen.
                        if (_ownerWindow != null && PresentationSource.FromVisual(_ownerWindow) != null)
                        {
                            codesWindow.Owner = _ownerWindow;
                        }
                        else
                        {
                            codesWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        }
                        codesWindow.Show();
                    }
                    catch (Exception ex)
                    {
                        // Shown without an owner because the editor has already closed.
                        MessageBox.Show("Загружено, ссылка скопирована в буфер обмена, но не удалось открыть окно с кодами: " + ex.Message,
                            "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures from rendering to file, the upload call and building the item;
                // the button is re-enabled for another attempt.
                MessageBox.Show(this, "Не удалось завершить загрузку: " + ex.Message, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
                UploadButton.IsEnabled = true;
            }
            finally
            {
                // Temp-file cleanup is best effort; a failed delete is ignored.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null unless Link, Server and ServerFileName are all present; otherwise builds a
        /// show-page URL, a thumbnail URL and ready-made BBCode, HTML and Markdown snippets.
        /// </summary>
        private static SelectedFileItem? BuildCodesItem(ImageInfo image, string localFilePath)
        {
            if (string.IsNullOrEmpty(image.Link) || string.IsNullOrEmpty(image.Server) || string.IsNullOrEmpty(image.ServerFileName))
            {
                return null;
            }

            // Splits the server file name at its last dot: "abc.png" gives "abc" and "png"; "abc"
            // gives "abc" and ""; "abc." gives "abc" and ""; ".png" keeps ".png" as the name,
            // since a dot at index 0 is not treated as a separator, and "png" as the extension.
            int lastDot = image.ServerFileName.LastIndexOf('.');
            string name = lastDot > 0 ? image.ServerFileName.Substring(0, lastDot) : image.ServerFileName;
            string ext = (lastDot >= 0 && lastDot < image.ServerFileName.Length - 1) ? image.ServerFileName.Substring(lastDot + 1) : "";
            // The invariant culture keeps the separators and digits independent of the user's
            // locale: slashes for the show path and dots for the thumbnail path.
            string showDatePath = image.CreatedAt.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
            string thumbDatePath = image.CreatedAt.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture);

            string showUrl = $"https://imageban.ru/show/{showDatePath}/{name}/{ext}";
            string thumbUrl = $"https://{image.Server}/thumbs/{thumbDatePath}/{image.ServerFileName}";
            string directUrl = image.Link;

            // Preview variants link the thumbnail to the show page; inline variants embed the
            // direct link instead.
            return new SelectedFileItem(localFilePath, "")
            {
                ShowLink = showUrl,
                BbCodePreview = $"[URL={showUrl}][IMG]{thumbUrl}[/IMG][/URL]",
                BbCodeInline = "[URL=https://imageban.ru][IMG]" + directUrl + "[/IMG][/URL]",
                HtmlPreview = $"<a target=\"_blank\" href=\"{showUrl}\"><img src=\"{thumbUrl}\" border=\"0\" style='border: 1px solid #000000'></a>",
                HtmlInline = $"<a target=\"_blank\" href=\"{showUrl}\"><img src=\"{directUrl}\" border=\"0\" style='border: 1px solid #000000'></a>",
                MdPreview = $"[![imageban]({thumbUrl})]({showUrl})",
                MdInline = "[![imageban](" + directUrl + ")](https://imageban.ru)",
                ShortLink = image.ShortLink,
                DirectLink = directUrl,
                Thumbnail = CreateLocalThumbnail(localFilePath)
            };
        }

        /// <summary>
        /// Loads a small preview of a local image file, or returns null if it cannot be read.
        /// </summary>
        internal static BitmapImage? CreateLocalThumbnail(string path)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file can be deleted
                // afterwards, which the upload path does.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes to 80 pixels wide; the height scales to keep the aspect ratio.
                bmp.DecodePixelWidth = 80;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                // Frozen so the image is immutable and can be used from other threads.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }
    }
}
