/*
 * Provides a drawing overlay for a client's screen view: pressing, dragging and releasing on
 * MouseCanvas builds a preview on DraftCanvas, and the release commits it to AnnotationCanvas as
 * one child, so undo removes a whole stroke. A floating toolbar swaps between the compact
 * TheButton1 and the expanded Button2 inside TheButton2. Button2's callbacks, wired in the
 * constructor, pick the tool and colour, run local actions or send remote commands. Remote
 * commands become 12-byte packets handed to SendTLV, while saving and going back to thumbnails are
 * delegated to the host. Drawing input is hit-tested only after ShowAnnotationLayer gives the
 * canvases transparent backgrounds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// ClientAnnotator.xaml 的交互逻辑
    /// </summary>
    public partial class ClientAnnotator : UserControl
    {
        /// <summary>
        /// Callbacks the host assigns; each one is invoked only when non-null, so leaving one unset
        /// silently skips that action.
        /// </summary>
        public delegate void SaveAnnotationDelegate();
        /// <summary>
        /// Receives a finished packet and its byte count; SetRemoteOperation always passes the
        /// whole 12-byte array.
        /// </summary>
        public delegate void SendTLVDelegate(byte[] buffer, int len);
        public delegate void ThumbnailClientDelegate();

        public SaveAnnotationDelegate SaveAnnotation;
        public ThumbnailClientDelegate ThumbnailClient;
        public SendTLVDelegate SendTLV;
        private DispatcherTimer timer;

        public enum AnnotationType
        {
            Idle,
            Brush,
            Line,
            Arrow,
            Ellipse,
            Rectangle,
            Highlight
        }

        public enum NativeOperationType
        {
            Idle,
            RemoteClick,
            SaveScreen,
            UndoAnnotation,
            CleanAnnotation,
            BackThumbnail
        }

        public enum RemoteOperationType
        {
            Idle,
            Esc,
            WinWindow,
            WinExplorer,
            Enter,
            Right,
            Left,
            MacMissionControl,
            MacLaunchpad,
            MacFullScreen
        }

        /// <summary>
        /// Current tool, set through SetAnnotatorInfo; with Idle the mouse handlers match no branch
        /// and draw nothing.
        /// </summary>
        private AnnotationType annotationType;
        private SolidColorBrush annotationColor;
        /// <summary>
        /// True only between a mouse press and the next release on MouseCanvas, so moves without a
        /// press are ignored.
        /// </summary>
        private bool isDrawing = false;
        /// <summary>
        /// Anchor of the current stroke; Brush and Highlight move it to each new point so
        /// consecutive segments chain, while the other tools keep it fixed as the shape origin.
        /// </summary>
        private Point startPoint = new Point();
        /// <summary>
        /// Gradient of 21 highlight brushes filled by CreateHighlightColor; its Length sets how
        /// many parallel lines each highlight segment uses.
        /// </summary>
        SolidColorBrush[] highlightColor = new SolidColorBrush[21];


        public ClientAnnotator()
        {
            // TheButton2 must already hold a Button2 after InitializeComponent, because the casts
            // below assume it when wiring the toolbar callbacks.
            this.InitializeComponent();
            (TheButton2.Content as Button2).SetAnnotatorInfo = new Button2.SetAnnotatorInfoDelegate(SetAnnotatorInfo);
            (TheButton2.Content as Button2).SetNativeOperation = new Button2.SetNativeOperationDelegate(SetNativeOperation);
            (TheButton2.Content as Button2).SetRemoteOperation = new Button2.SetRemoteOperationDelegate(SetRemoteOperation);

            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(Timer);
            // The timer ticks once per second into Timer.
            timer.Interval = new TimeSpan(0, 0, 1);
        }

        void Timer(object sender, EventArgs e)
        {
        }

        public void SetShortcutType(Client.ClientType type)
        {
            // Can be called from any thread: the update of Button2's remote shortcut set is
            // marshalled synchronously onto the application's UI dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                (TheButton2.Content as Button2).SetRemoteShortcutType(type);
            }));

        }
        /// <summary>
        /// Returns the overlay to its initial state: no tool, annotations cleared, input passing
        /// through, the compact button shown at (10,10) and the expanded toolbar reset and
        /// collapsed.
        /// </summary>
        public void Reset()
        {
            annotationType = AnnotationType.Idle;
            Annotation_DrawingClean(AnnotationCanvas);
            HideAnnotationLayer();
            TheButton1.Visibility = System.Windows.Visibility.Visible;
            (TheButton2.Content as Button2).Reset();
            TheButton2.Visibility = System.Windows.Visibility.Collapsed;
            Canvas.SetLeft(TheButton1, 10);
            Canvas.SetTop(TheButton1, 10);
            Canvas.SetLeft(TheButton2, 10);
            Canvas.SetTop(TheButton2, 10);
        }

        /// <summary>
        /// Fills highlightColor symmetrically with the given colour, more opaque toward the middle:
        /// with count 21, count/2 is 10 and stepOpacity is 255/10 = 25, so indices 0 and 20 get
        /// alpha 0, 1 and 19 get 25, and so on up to index 10 with alpha 250, which is written
        /// twice with the same value.
        /// </summary>
        private void CreateHighlightColor(System.Windows.Media.Color c)
        {
            int count = 21;
            int stepOpacity = 255 / (count / 2);
            for (int i = 0; i <= (count / 2); i++)
            {
                highlightColor[i] = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(stepOpacity * i), c.R, c.G, c.B));
                highlightColor[count - i - 1] = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(stepOpacity * i), c.R, c.G, c.B));
            }
        }

        private void MouseCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a stroke at the press position, for any mouse button.
            isDrawing = true;
            startPoint = e.GetPosition(MouseCanvas);
        }

        private void MouseCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Arrow, Line, Ellipse and Rectangle clear DraftCanvas and redraw one preview from the
            // fixed anchor; Brush and Highlight append a segment from the last point and advance
            // the anchor, so DraftCanvas collects the whole freehand stroke.
            if (isDrawing)
            {
                Point newPoint = e.GetPosition(MouseCanvas);
                if (this.annotationType == AnnotationType.Arrow)
                {
                    DraftCanvas.Children.Clear();
                    Annotation_DrawingArrowLine(DraftCanvas, startPoint, newPoint);
                }
                else if (this.annotationType == AnnotationType.Brush)
                {
                    Annotation_DrawingLine(DraftCanvas, startPoint, newPoint);
                    startPoint = newPoint;
                }
                else if (this.annotationType == AnnotationType.Line)
                {
                    DraftCanvas.Children.Clear();
                    Annotation_DrawingLine(DraftCanvas, startPoint, newPoint);
                }
                else if (this.annotationType == AnnotationType.Ellipse)
                {
                    DraftCanvas.Children.Clear();
                    // Ellipse treats the anchor as its centre and the drag distances as radii,
                    // hence Math.Abs.
                    Annotation_DrawingEllipse(DraftCanvas, startPoint, Math.Abs(newPoint.X - startPoint.X), Math.Abs(newPoint.Y - startPoint.Y));
                }
                else if (this.annotationType == AnnotationType.Rectangle)
                {
                    DraftCanvas.Children.Clear();
                    // Rectangle keeps the signed extents; Annotation_DrawingRectangle normalizes
                    // them, so dragging up or left also works.
                    Annotation_DrawingRectangle(DraftCanvas, startPoint, (newPoint.X - startPoint.X), (newPoint.Y - startPoint.Y));
                }
                else if (this.annotationType == AnnotationType.Highlight)
                {
                    Annotation_DrawingHighLightLine(DraftCanvas, startPoint, newPoint);
                    startPoint = newPoint;
                }
            }
        }

        private void MouseCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDrawing)
            {
                Point endPoint = e.GetPosition(MouseCanvas);
                if (this.annotationType == AnnotationType.Arrow)
                {
                    // An arrow preview is a line plus an Arrow control, so both move into one
                    // transparent group canvas that undo can remove as a unit.
                    Canvas group = new Canvas();
                    group.Width = DraftCanvas.Width;
                    group.Height = DraftCanvas.Height;
                    group.Background = Brushes.Transparent;
                    // The children are copied out and DraftCanvas is cleared before they are
                    // re-added, because a WPF element cannot be added to a second panel while it
                    // is still a child of the first.
                    var parts = new UIElement[DraftCanvas.Children.Count];
                    for (int i = 0; i < DraftCanvas.Children.Count; i++)
                    {
                        parts[i] = DraftCanvas.Children[i];
                    }
                    DraftCanvas.Children.Clear();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        group.Children.Add(parts[i]);
                    }
                    this.AnnotationCanvas.Children.Add(group);

                }
                else if (this.annotationType == AnnotationType.Brush || this.annotationType == AnnotationType.Highlight)
                {
                    Canvas group = new Canvas();
                    group.Width = DraftCanvas.Width;
                    group.Height = DraftCanvas.Height;
                    group.Background = Brushes.Transparent;
                    // Freehand strokes consist only of Line segments from Annotation_DrawingLine
                    // or Annotation_DrawingHighLightLine, hence the cast; grouping turns many
                    // segments into one undoable entry.
                    var parts = new Line[DraftCanvas.Children.Count];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        parts[i] = (Line)DraftCanvas.Children[i];
                    }
                    DraftCanvas.Children.Clear();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        group.Children.Add(parts[i]);
                    }
                    this.AnnotationCanvas.Children.Add(group);
                }
                else if (this.annotationType == AnnotationType.Line)
                {
                    // For single-shape tools the preview is discarded and the final shape is drawn
                    // directly onto AnnotationCanvas using the release point, giving one child per
                    // shape.
                    DraftCanvas.Children.Clear();
                    Annotation_DrawingLine(AnnotationCanvas, startPoint, endPoint);
                }
                else if (this.annotationType == AnnotationType.Ellipse)
                {
                    DraftCanvas.Children.Clear();
                    Annotation_DrawingEllipse(AnnotationCanvas, startPoint, Math.Abs(endPoint.X - startPoint.X), Math.Abs(endPoint.Y - startPoint.Y));
                }
                else if (this.annotationType == AnnotationType.Rectangle)
                {
                    DraftCanvas.Children.Clear();
                    Annotation_DrawingRectangle(AnnotationCanvas, startPoint,(endPoint.X - startPoint.X),(endPoint.Y - startPoint.Y));
                }
            }
            // Cleared even when no stroke was active, so any release ends drawing.
            isDrawing = false;
        }

        /// <summary>
        /// Adds a straight 4-pixel segment in the current colour; used both for previews and for
        /// committed lines and brush strokes.
        /// </summary>
        private void Annotation_DrawingLine(Canvas container, Point s, Point e)
        {
            Line line = new Line();
            line.X1 = s.X;
            line.X2 = e.X;
            line.Y1 = s.Y;
            line.Y2 = e.Y;
            line.Stroke = annotationColor;
            line.StrokeThickness = 4;
            container.Children.Add(line);
        }

        /// <summary>
        /// Draws a line from s to e and places an Arrow head at e, rotated to the line's direction.
        /// </summary>
        private void Annotation_DrawingArrowLine(Canvas container, Point s, Point e)
        {
            Line line = new Line();
            line.X1 = s.X;
            line.X2 = e.X;
            line.Y1 = s.Y;
            line.Y2 = e.Y;
            line.Stroke = annotationColor;
            line.StrokeThickness = 4;

            // Atan only covers -90 to 90 degrees, so a leftward vector adds 180 and a vertical one
            // is set directly; for example s=(0,0), e=(-10,10) gives atan(-1) = -45, plus 180 =
            // 135. When s equals e the angle stays 0.
            double rotate = 0;
            if (e.X > s.X)
            {
                rotate = Math.Atan((e.Y - s.Y) / (e.X - s.X)) * 180 / Math.PI;
            }
            else if (e.X < s.X)
            {
                rotate = 180 + Math.Atan((e.Y - s.Y) / (e.X - s.X)) * 180 / Math.PI;
            }
            else if (e.Y > s.Y)
            {
                rotate = 90;
            }
            else if (e.Y < s.Y)
            {
                rotate = -90;
            }
            Arrow arrow = new Arrow(rotate);
            // The Arrow control keeps the degree value; the local copy is converted to radians for
            // the position offsets.
            rotate = rotate * Math.PI / 180;
            double w = 30;
            double h = 20;
            arrow.Width = w;
            arrow.Height = h;
            // The top-left corner is e minus the half-size vector (w/2, h/2) rotated by the same
            // angle; at angle 0 this is (e.X - 15, e.Y - 10), which centres the unrotated 30x20
            // head on e.
            double left = e.X - (w / 2) * Math.Cos(rotate) + (h / 2) * Math.Sin(rotate);
            double top = e.Y - (w / 2) * Math.Sin(rotate) - (h / 2) * Math.Cos(rotate);
            Canvas.SetLeft(arrow, left);
            Canvas.SetTop(arrow, top);
            container.Children.Add(line);
            container.Children.Add(arrow);
        }

        /// <summary>
        /// Treats c as the centre and w, h as radii, so the bounding box is 2w by 2h with its
        /// corner at (c.X - w, c.Y - h); both callers pass non-negative radii.
        /// </summary>
        private void Annotation_DrawingEllipse(Canvas container, Point c, double w, double h)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.StrokeThickness = 4;
            ellipse.Stroke = annotationColor;
            ellipse.Width = w * 2;
            ellipse.Height = h * 2;
            container.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, c.X - w);
            Canvas.SetTop(ellipse, c.Y - h);
        }

        /// <summary>
        /// Accepts signed extents and moves the corner when they are negative: s=(100,100), w=-30,
        /// h=20 gives a 30x20 rectangle at left 70, top 100.
        /// </summary>
        private void Annotation_DrawingRectangle(Canvas container, Point s, double w, double h)
        {
            Rectangle rectangle = new Rectangle();
            rectangle.StrokeThickness = 4;
            rectangle.Stroke = annotationColor;
            rectangle.Width = Math.Abs(w);
            rectangle.Height = Math.Abs(h);
            container.Children.Add(rectangle);
            double left = w < 0 ? s.X + w : s.X;
            double top = h < 0 ? s.Y + h : s.Y;
            Canvas.SetLeft(rectangle, left);
            Canvas.SetTop(rectangle, top);
        }

        /// <summary>
        /// Draws one highlight segment as 21 parallel 1-pixel lines spread across a 20-pixel band,
        /// each tinted from highlightColor, so the band is opaque in the middle and fades toward
        /// both edges.
        /// </summary>
        private void Annotation_DrawingHighLightLine(Canvas container, Point s, Point e)
        {
            int angle = 0;// 0-any; 1-vertical; 2-horizontal
            double slope = 0;
            if (s.X == e.X)
            {
                angle = 1;
            }
            else if (s.Y == e.Y)
            {
                angle = 2;
            }
            else
            {
                // The slope is computed only when neither difference is zero, which avoids
                // dividing by zero.
                slope = (e.Y - s.Y) / (e.X - s.X);
            }
            int length = highlightColor.Length;
            for (int i = 0; i < length; i++)
            {
                Line line = new Line();
                if (angle == 0)
                {
                    double xp, yp;
                    // For line i the offset is (xp, -yp) = yp * (slope, -1), which is
                    // perpendicular to the direction (1, slope) and has length |10 - i|; for
                    // example slope 0.75 and i = 0 give yp = sqrt(100 / 1.5625) = 8 and xp = 6, a
                    // distance of 10.
                    yp = Math.Sqrt((length / 2 - i) * (length / 2 - i) / (1 + slope * slope));
                    xp = yp * slope;
                    // Lines past the middle index move to the opposite side of the path.
                    if (i > length / 2)
                    {
                        yp = 0 - yp;
                        xp = 0 - xp;
                    }
                    line.X1 = s.X + xp;
                    line.X2 = e.X + xp;
                    line.Y1 = s.Y - yp;
                    line.Y2 = e.Y - yp;
                }
                else if (angle == 1)
                {
                    // Vertical and horizontal segments skip the slope math and shift X or Y
                    // directly by i - 10.
                    line.X1 = s.X - length / 2 + i;
                    line.X2 = e.X - length / 2 + i;
                    line.Y1 = s.Y;
                    line.Y2 = e.Y;
                }
                else if (angle == 2)
                {
                    line.X1 = s.X;
                    line.X2 = e.X;
                    line.Y1 = s.Y - length / 2 + i;
                    line.Y2 = e.Y - length / 2 + i;
                }
                line.Stroke = highlightColor[i];
                line.StrokeThickness = 1;
                container.Children.Add(line);
            }
        }

        private void Annotation_DrawingUndo(Canvas container)
        {
            // Removes only the last child, which is either a whole grouped stroke or a single
            // shape; an empty canvas is left unchanged.
            int count = container.Children.Count;
            if (count > 0)
            {
                container.Children.RemoveAt(count - 1);
            }
        }

        private void Annotation_DrawingClean(Canvas container)
        {
            // Empties the nested group canvases first, then removes every top-level child.
            foreach (var c in container.Children)
            {
                if ((c as Canvas) != null)
                {
                    (c as Canvas).Children.Clear();
                }
            }
            container.Children.Clear();
        }

        private void SetAnnotatorInfo(AnnotationType type, SolidColorBrush color)
        {
            // Called from Button2 when a tool or colour is picked; Highlight rebuilds the gradient
            // from the new colour, and any tool other than Idle makes the overlay hit-testable.
            this.annotationType = type;
            this.annotationColor = color;
            if (type == AnnotationType.Highlight)
            {
                CreateHighlightColor(color.Color);
            }
            if (type != AnnotationType.Idle)
            {
                ShowAnnotationLayer();
            }
        }

        private void SetNativeOperation(NativeOperationType type)
        {
            // RemoteClick discards the annotations, lets input pass through to the view, and swaps
            // back to the compact button at the toolbar's current position.
            if (type == NativeOperationType.RemoteClick)
            {
                AnnotationCanvas.Children.Clear();
                HideAnnotationLayer();
                double left = Canvas.GetLeft(TheButton2);
                double top = Canvas.GetTop(TheButton2);
                Canvas.SetLeft(TheButton1, left);
                Canvas.SetTop(TheButton1, top);
                TheButton1.Visibility = System.Windows.Visibility.Visible;
                TheButton2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (type == NativeOperationType.SaveScreen)
            {
                if (SaveAnnotation != null)
                {
                    // The toolbar is collapsed while the synchronous SaveAnnotation callback runs
                    // and is shown again once it returns.
                    TheButton2.Visibility = System.Windows.Visibility.Collapsed;
                    SaveAnnotation();
                    TheButton2.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (type == NativeOperationType.UndoAnnotation)
            {
                Annotation_DrawingUndo(AnnotationCanvas);
            }
            else if (type == NativeOperationType.CleanAnnotation)
            {
                Annotation_DrawingClean(AnnotationCanvas);
            }
            else if (type == NativeOperationType.BackThumbnail)
            {
                // BackThumbnail clears the annotations, returns the compact button to (10,10) and
                // only then notifies the host.
                Annotation_DrawingClean(AnnotationCanvas);
                Canvas.SetLeft(TheButton1, 10);
                Canvas.SetTop(TheButton1, 10);
                Canvas.SetLeft(TheButton2, 10);
                Canvas.SetTop(TheButton2, 10);
                TheButton1.Visibility = System.Windows.Visibility.Visible;
                TheButton2.Visibility = System.Windows.Visibility.Collapsed;
                if (ThumbnailClient != null)
                {
                    ThumbnailClient();
                }
            }
        }

        private void SetRemoteOperation(RemoteOperationType type)
        {
            // Builds a 12-byte packet: a fixed 4-byte tag, the total length 12, then a 4-byte
            // command code chosen from the operation; BitConverter writes each integer in the
            // machine's byte order.
            byte[] packet = new byte[12];
            Array.Copy(BitConverter.GetBytes(0x50510002), 0, packet, 0, 4);
            Array.Copy(BitConverter.GetBytes(packet.Length), 0, packet, 4, 4);

            // The codes do not follow enum order, so each operation maps to its value explicitly;
            // a type with no branch, such as Idle, leaves the code bytes at their initial zero.
            if (type == RemoteOperationType.Esc)
            {
                Array.Copy(BitConverter.GetBytes(0), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.WinExplorer)
            {
                Array.Copy(BitConverter.GetBytes(1), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.WinWindow)
            {
                Array.Copy(BitConverter.GetBytes(7), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.Enter)
            {
                Array.Copy(BitConverter.GetBytes(4), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.Left)
            {
                Array.Copy(BitConverter.GetBytes(6), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.Right)
            {
                Array.Copy(BitConverter.GetBytes(5), 0, packet, 8, 4);
            }

            else if (type == RemoteOperationType.MacMissionControl)
            {
                Array.Copy(BitConverter.GetBytes(8), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.MacLaunchpad)
            {
                Array.Copy(BitConverter.GetBytes(9), 0, packet, 8, 4);
            }
            else if (type == RemoteOperationType.MacFullScreen)
            {
                Array.Copy(BitConverter.GetBytes(10), 0, packet, 8, 4);
            }
            if (SendTLV != null)
            {
                SendTLV(packet, packet.Length);
            }
        }

        private void TheButton1_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A mouse event with a StylusDevice was promoted from stylus or touch input, which
            // Button1_TouchUp already handles, so it is ignored here and each tap is handled once.
            if (e.StylusDevice != null)
            {
                return;
            }
            // Expands the toolbar in place: the expanded panel takes the compact button's position
            // before the two swap visibility.
            Canvas.SetTop(TheButton2, Canvas.GetTop(TheButton1));
            Canvas.SetLeft(TheButton2, Canvas.GetLeft(TheButton1));
            TheButton1.Visibility = System.Windows.Visibility.Collapsed;
            TheButton2.Visibility = System.Windows.Visibility.Visible;
        }

        private void Button1_TouchUp(object sender, TouchEventArgs e)
        {
            // Touch counterpart of TheButton1_MouseUp, with the same expand step.
            Canvas.SetTop(TheButton2, Canvas.GetTop(TheButton1));
            Canvas.SetLeft(TheButton2, Canvas.GetLeft(TheButton1));
            TheButton1.Visibility = System.Windows.Visibility.Collapsed;
            TheButton2.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShowAnnotationLayer()
        {
            // A transparent background makes a WPF panel hit-testable, so the canvases start
            // receiving mouse input for drawing; HideAnnotationLayer sets the backgrounds to null
            // so clicks pass through to what lies beneath.
            MainCanvas.Background = Brushes.Transparent;
            MouseCanvas.Background = Brushes.Transparent;
            AnnotationCanvas.Background = Brushes.Transparent;
            DraftCanvas.Background = Brushes.Transparent;
        }

        private void HideAnnotationLayer()
        {
            MainCanvas.Background = null;
            MouseCanvas.Background = null;
            AnnotationCanvas.Background = null;
            DraftCanvas.Background = null;
        }

        #region Outside

        public void SaveAnnotationCompleted()
        {
            // Forwards the save completion to Button2 synchronously on this control's dispatcher,
            // so it can be called from a background thread.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    (TheButton2.Content as Button2).SaveAnnotationCompleted();
                }));
        }

        #endregion
    }
}
