/*
 * Makes a user control draggable inside a parent Canvas with mouse or touch, while still passing
 * taps through to its content. A shared DragState goes from Release to Down on press, to Draging
 * once the pointer passes a threshold, and back to Release on release. Only while dragging do
 * moves shift Canvas.Left and Canvas.Top, and a release after a drag clamps the control inside the
 * canvas. A release without a drag hit-tests the content and raises a TouchUp on the element under
 * the pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// CanvasDrag.xaml 的交互逻辑
    /// </summary>
    public partial class CanvasDrag : UserControl
    {
        /// <summary>
        /// Release means no press, Down means pressed but not yet past the move threshold, and
        /// Draging means the control follows the pointer.
        /// </summary>
        enum DragState
        {
            Release = 0,
            Down = 1,
            Draging = 2
        };

        DragState dragState;
        /// <summary>
        /// Pointer position in parent-canvas coordinates at the last press or drag step. Parent
        /// coordinates stay fixed while the control moves, so each delta is the true pointer
        /// travel.
        /// </summary>
        private Point lastPosition;
        private Canvas parentCanvas;
        /// <summary>
        /// Id of the touch device that started the current gesture. Touch move and up events from
        /// other devices are ignored, and it is set to -1 when the touch ends.
        /// </summary>
        private int capturedTouchId;

        public CanvasDrag()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            parentCanvas = this.Parent as Canvas;

            dragState = DragState.Release;
            // Canvas.Left and Top read NaN when never set, and NaN plus any delta stays NaN, so
            // both start at 0 before a drag adds to them.
            if (Double.IsNaN(Canvas.GetTop(this)))
            {
                Canvas.SetTop(this, 0.0);
            }
            if (Double.IsNaN(Canvas.GetLeft(this)))
            {
                Canvas.SetLeft(this, 0.0);
            }
        }

        /// <summary>
        /// Keeps the control inside the parent canvas. Example: with a canvas 800 wide and a
        /// control 200 wide, Left 700 becomes 600 and Left -30 becomes 0. If the control is wider
        /// than the canvas, the upper bound is checked last and wins.
        /// </summary>
        private void FinalAdjustPosition()
        {
            double l = Canvas.GetLeft(this);
            if (l < 0)
            {
                l = 0;
            }
            if (l > parentCanvas.ActualWidth - this.ActualWidth)
            {
                l = parentCanvas.ActualWidth - this.ActualWidth;
            }

            double t = Canvas.GetTop(this);
            if (t < 0)
            {
                t = 0;
            }
            if (t > parentCanvas.ActualHeight - this.ActualHeight)
            {
                t = parentCanvas.ActualHeight - this.ActualHeight;
            }

            Canvas.SetLeft(this, l);
            Canvas.SetTop(this, t);
        }

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from stylus or touch input carry a StylusDevice and are
            // skipped, so only the touch handlers deal with that input.
            if (e.StylusDevice != null)
                return;

            dragState = DragState.Down;
            lastPosition = e.GetPosition(parentCanvas); //点击时鼠标在父容器坐标系中的位置
            e.Handled = true;
            // Capture keeps move and up events coming here even if a fast drag leaves the
            // control's bounds.
            CaptureMouse();
        }

        private void UserControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null)
                return;

            e.Handled = true;

            Point currentPosition = e.GetPosition(parentCanvas);
            if (dragState == DragState.Down)
            {
                // The mouse must move at least 5 units on either axis before a press becomes a
                // drag. Example: a press at (100,100) followed by a move to (103,106) starts
                // dragging.
                if (Math.Abs(currentPosition.X - lastPosition.X) >= 5
               || Math.Abs(currentPosition.Y - lastPosition.Y) >= 5)
                {
                    dragState = DragState.Draging;
                }
            }

            if (dragState == DragState.Draging)
            {
                // Each step adds only the movement since the previous event, then makes the
                // current point the new reference.
                Canvas.SetLeft(this, Canvas.GetLeft(this) + currentPosition.X - lastPosition.X);
                Canvas.SetTop(this, Canvas.GetTop(this) + currentPosition.Y - lastPosition.Y);
                e.Handled = true;
                lastPosition = currentPosition;
            }
        }

        private void UserControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
                return;


            // A press that never became a drag counts as a click. The element hit under the
            // pointer gets a TouchUp with no touch device.
            if (dragState == DragState.Down)
            {
                var result = VisualTreeHelper.HitTest(Content as Visual, e.GetPosition(this));
                if (result != null)
                {
                    TouchEventArgs args = new TouchEventArgs(null, 0);
                    args.RoutedEvent = UserControl.TouchUpEvent;

                    if (result.VisualHit is UIElement)
                        (result.VisualHit as UIElement).RaiseEvent(args);
                }
            }

            if (dragState == DragState.Draging)
            {
                FinalAdjustPosition();
            }
            dragState = DragState.Release;

            ReleaseMouseCapture();
            e.Handled = true;
        }

        private void UserControl_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // While a gesture is in progress, a second finger is ignored, so only one touch drives
            // the control.
            if (dragState != DragState.Release)
                return;

            e.Handled = true;

            capturedTouchId = e.TouchDevice.Id;
            dragState = DragState.Down;
            
            CaptureTouch(e.TouchDevice);
            lastPosition = e.GetTouchPoint(parentCanvas).Position;//点击时鼠标在父容器坐标系中的位置
            e.Handled = true;

            // This handler marks the original event handled, so the press is re-raised on the
            // content as a new TouchDown.
            TouchEventArgs args = new TouchEventArgs(e.TouchDevice, 0);
            args.RoutedEvent = UserControl.TouchDownEvent;
            (Content as UIElement).RaiseEvent(args);
        }

        private void UserControl_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice.Id != capturedTouchId)
                return;

            e.Handled = true;
            Point currentPosition = e.GetTouchPoint(parentCanvas).Position;
            if (dragState == DragState.Down)
            {
                // Touch needs 10 units on either axis, twice the mouse threshold, before a press
                // becomes a drag.
                if (Math.Abs(currentPosition.X - lastPosition.X) >= 10
               || Math.Abs(currentPosition.Y - lastPosition.Y) >= 10)
                {
                    dragState = DragState.Draging;
                }
            }
            if (dragState == DragState.Draging)
            {
                Canvas.SetLeft(this, Canvas.GetLeft(this) + currentPosition.X - lastPosition.X);
                Canvas.SetTop(this, Canvas.GetTop(this) + currentPosition.Y - lastPosition.Y);

                lastPosition = currentPosition;
            }
            else
            {
                // Until dragging starts, moves are forwarded to the content as TouchMove events,
                // so it still sees the finger.
                TouchEventArgs args = new TouchEventArgs(e.TouchDevice, 0);
                args.RoutedEvent = UserControl.TouchMoveEvent;
                (Content as UIElement).RaiseEvent(args);
            }

            
        }

        private void UserControl_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice.Id != capturedTouchId)
                return;

            capturedTouchId = -1;

            e.Handled = true;
            // After a drag, captures are released and the position is clamped. Otherwise the
            // release is a tap, handled like a mouse click by hit-testing and forwarding a
            // TouchUp.
            if (dragState == DragState.Draging)
            {
                ReleaseAllTouchCaptures();
                FinalAdjustPosition();
            }
            else
            {
                var result = VisualTreeHelper.HitTest(Content as Visual, e.GetTouchPoint(this).Position);
                if (result != null)
                {
                    TouchEventArgs args = new TouchEventArgs(null, 0);
                    args.RoutedEvent = UserControl.TouchUpEvent;

                    if (result.VisualHit is UIElement)
                        (result.VisualHit as UIElement).RaiseEvent(args);

                }
            }

            dragState = DragState.Release;
        }
    }
}
