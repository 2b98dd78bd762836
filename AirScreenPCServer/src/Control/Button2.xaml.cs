/*
 * Floating toolbar that turns touch taps on its annotation, local and remote-key icons into enum
 * values and passes them to whichever delegates the owner has assigned, recolouring icons to show
 * the chosen tool. The owner calls SetRemoteShortcutType to pick the Windows or Mac key row, which
 * also decides whether saving is allowed, and SaveAnnotationCompleted to re-enable saving. A
 * one-second DispatcherTimer, steered by startTick, tickCount and isMouseEntered, fades the bar to
 * 70% opacity a few seconds after a tap or after the mouse leaves, and restores full opacity while
 * the mouse is over it.
 */
using static AirScreenPCServer.Control.Client;
using static AirScreenPCServer.Control.ClientAnnotator;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Button2.xaml 的交互逻辑
    /// </summary>
    public partial class Button2 : UserControl
    {
        /// <summary>
        /// White brush used for every icon that is not the selected tool, and as the colour sent
        /// when the tapped element matches no annotator.
        /// </summary>
        private SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        /// <summary>
        /// Filled with DefaultBrush for every AnnotationType in the constructor; GetAnnotatorColor
        /// indexes it directly, so a type not added there would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<AnnotationType, Brush> annotatorColor = new Dictionary<AnnotationType, Brush>();
        /// <summary>
        /// Owner-supplied callbacks; each handler checks for null, so an unassigned one means a tap
        /// only updates the bar itself.
        /// </summary>
        public delegate void SetAnnotatorInfoDelegate(AnnotationType type, SolidColorBrush color);
        public SetAnnotatorInfoDelegate SetAnnotatorInfo;
        public delegate void SetNativeOperationDelegate(NativeOperationType type);
        public SetNativeOperationDelegate SetNativeOperation;
        public delegate void SetRemoteOperationDelegate(RemoteOperationType type);
        public SetRemoteOperationDelegate SetRemoteOperation;
        public Button2()
        {
            InitializeComponent();
            annotatorColor[AnnotationType.Idle] = DefaultBrush;
            annotatorColor[AnnotationType.Line] = DefaultBrush;
            annotatorColor[AnnotationType.Arrow] = DefaultBrush;
            annotatorColor[AnnotationType.Brush] = DefaultBrush;
            annotatorColor[AnnotationType.Rectangle] = DefaultBrush;
            annotatorColor[AnnotationType.Ellipse] = DefaultBrush;
            annotatorColor[AnnotationType.Highlight] = DefaultBrush;
            // Runs from construction onward; each tick TimerTick decides whether to dim or restore
            // the bar.
            timer = new DispatcherTimer();
            timer.Tick += TimerTick;
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
        }
        /// <summary>
        /// Only the Windows case sets couldSave to true, so on Mac or other clients a SaveScreen
        /// tap sends Idle; an unrecognised type hides both key rows.
        /// </summary>
        public void SetRemoteShortcutType(ClientType type)
        {
            if (type == ClientType.Windows)
            {
                couldSave = true;
                this.AppleShortCut.Visibility = Visibility.Collapsed;
                this.WindowShortCut.Visibility = Visibility.Visible;
            }
            else if (type == ClientType.AppleMac)
            {
                couldSave = false;
                this.AppleShortCut.Visibility = Visibility.Visible;
                this.WindowShortCut.Visibility = Visibility.Collapsed;
            }
            else
            {
                couldSave = false;
                this.AppleShortCut.Visibility = Visibility.Collapsed;
                this.WindowShortCut.Visibility = Visibility.Collapsed;
            }
        }
        public void Reset()
        {
            SetAnnotatorDefaultColor();
        }

        /// <summary>
        /// Trace: once startTick is true with tickCount 0, the first tick raises it to 1, the
        /// second to 2, and the third sees 2 and sets Opacity to 0.7, so the fade lands two to
        /// three seconds later. While startTick is false each tick restores full opacity and zeroes
        /// the count.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (startTick)
            {
                if (tickCount >= 2)
                {
                    this.Opacity = 0.7;
                }
                tickCount++;
            }
            else
            {
                this.Opacity = 1.0;
                tickCount = 0;
            }

        }

        private DispatcherTimer timer;
        private bool startTick;
        private int tickCount;
        private bool isMouseEntered;
        private Brush GetAnnotatorColor(AnnotationType type)
        {
            return annotatorColor[type];
        }
        /// <summary>
        /// The highlighter icon is a filled shape, so its Fill is reset rather than its Stroke.
        /// </summary>
        private void SetAnnotatorDefaultColor()
        {
            (ArrowAnnotator.Children[0] as Path).Stroke = DefaultBrush;
            (LineAnnotator.Children[0] as Path).Stroke = DefaultBrush;
            (RectangleAnnotator.Children[0] as System.Windows.Shapes.Rectangle).Stroke = DefaultBrush;
            (BrushAnnotator.Children[0] as Path).Stroke = DefaultBrush;
            (EllipseAnnotator.Children[0] as Ellipse).Stroke = DefaultBrush;
            (HighlighterAnnotator.Children[0] as Path).Fill = DefaultBrush;

        }
        /// <summary>
        /// Clears every icon first so only the tapped tool stays coloured, then sends that tool and
        /// its fixed colour to SetAnnotatorInfo; an unmatched sender sends Idle with the white
        /// brush.
        /// </summary>
        private void Annotator_TouchUp(object sender, TouchEventArgs e)
        {
            
            AnnotationType type = AnnotationType.Idle;
            SolidColorBrush b = DefaultBrush;
            SetAnnotatorDefaultColor();
            if (sender.Equals(LineAnnotator))
            {
                type = AnnotationType.Line;
                b = Brushes.Black;               
                (LineAnnotator.Children[0] as Path).Stroke = b;

            }
            else if (sender.Equals(BrushAnnotator))
            {
                type = AnnotationType.Brush;
                b = Brushes.Fuchsia;
                (BrushAnnotator.Children[0] as Path).Stroke = b;
            }
            else if (sender.Equals(ArrowAnnotator))
            {
                type = AnnotationType.Arrow;
                b = Brushes.GreenYellow;
                (ArrowAnnotator.Children[0] as Path).Stroke = b;
            }
            else if (sender.Equals(EllipseAnnotator))
            {
                type = AnnotationType.Ellipse;
                b = Brushes.SpringGreen;
                (EllipseAnnotator.Children[0] as System.Windows.Shapes.Ellipse).Stroke = b;
            }
            else if (sender.Equals(RectangleAnnotator))
            {
                type = AnnotationType.Rectangle;
                b = Brushes.Red;
                (RectangleAnnotator.Children[0] as System.Windows.Shapes.Rectangle).Stroke = b;
            }
            else if (sender.Equals(HighlighterAnnotator))
            {
                type = AnnotationType.Highlight;
                b = Brushes.MediumSpringGreen;
                (HighlighterAnnotator.Children[0] as System.Windows.Shapes.Path).Fill = b;
            }

            if (SetAnnotatorInfo != null)
                SetAnnotatorInfo(type, b);
            // Starts the fade countdown only when the mouse isn't over the bar; otherwise
            // MouseLeave starts it.
            if (isMouseEntered == false)
            {
                startTick = true;
            }
            e.Handled = true;
        }
        /// <summary>
        /// False while a save request is outstanding or on non-Windows clients.
        /// </summary>
        private bool couldSave = true;
        /// <summary>
        /// RemoteClick also clears the tool highlight. A SaveScreen tap while couldSave is false
        /// leaves type as Idle, and Idle is still passed to SetNativeOperation.
        /// </summary>
        private void NativeOperation_TouchUp(object sender, TouchEventArgs e)
        {
           
            NativeOperationType type = NativeOperationType.Idle;

            if (sender.Equals(RemoteClick))
            {
                type = NativeOperationType.RemoteClick;
                SetAnnotatorDefaultColor();
            }
            else if (sender.Equals(SaveScreen))
            {
                // Blocks repeat saves: the icon turns black and later taps send Idle until
                // SaveAnnotationCompleted runs.
                if (couldSave == true)
                {
                    type = NativeOperationType.SaveScreen;
                    (SaveScreen.Children[0] as Path).Fill = Brushes.Black;
                    couldSave = false;
                }


            }
            else if (sender.Equals(UndoAnnotation))
            {
                type = NativeOperationType.UndoAnnotation;
            }
            else if (sender.Equals(CleanAnnotation))
            {
                type = NativeOperationType.CleanAnnotation;
            }
            else if (sender.Equals(BackThumbnail))
            {
                type = NativeOperationType.BackThumbnail;
            }


            if (SetNativeOperation != null)
                SetNativeOperation(type);


            if (isMouseEntered == false)
            {
                startTick = true;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Both the Windows and the Mac Esc icons send Esc; an unmatched sender sends Idle.
        /// </summary>
        private void RemoteOperation_TouchUp(object sender, TouchEventArgs e)
        {
            
            RemoteOperationType type = RemoteOperationType.Idle;
            if (sender.Equals(EscapeKey))
            {
                type = RemoteOperationType.Esc;
            }
            else if (sender.Equals(WindowsKey))
            {
                type = RemoteOperationType.WinWindow;
            }
            else if (sender.Equals(ExplorerKey))
            {
                type = RemoteOperationType.WinExplorer;
            }
            else if (sender.Equals(EnterKey))
            {
                type = RemoteOperationType.Enter;
            }
            else if (sender.Equals(RightKey))
            {
                type = RemoteOperationType.Right;
            }
            else if (sender.Equals(LeftKey))
            {
                type = RemoteOperationType.Left;
            }
            else if (sender.Equals(MacMissionControl))
            {
                type = RemoteOperationType.MacMissionControl;
            }
            else if (sender.Equals(MacLaunchpad))
            {
                type = RemoteOperationType.MacLaunchpad;
            }
            else if (sender.Equals(MacEscKey))
            {
                type = RemoteOperationType.Esc;
            }
            else if (sender.Equals(MacFullScreen))
            {
                type = RemoteOperationType.MacFullScreen;
            }
            if (SetRemoteOperation != null)
                SetRemoteOperation(type);
            if (isMouseEntered == false)
            {
                startTick = true;
            }
            e.Handled = true;
        }
        private void Annotator_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }
        private void NativeOperation_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }
        private void RemoteOperation_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Re-enables saving and restores the white icon regardless of the client type set earlier.
        /// </summary>
        public void SaveAnnotationCompleted()
        {
            couldSave = true;
            (SaveScreen.Children[0] as Path).Fill = DefaultBrush;
        }

        private void Button2_MouseEnter(object sender, MouseEventArgs e)
        {
            isMouseEntered = true;
            startTick = false;
        }

        /// <summary>
        /// Restarts the fade from the current tickCount, which is zero only if a tick ran while the
        /// mouse was over the bar.
        /// </summary>
        private void Button2_MouseLeave(object sender, MouseEventArgs e)
        {
            isMouseEntered = false;
            startTick = true;
        }

    }
}
