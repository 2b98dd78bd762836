using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// A spinning bar shown while a license activation is under way.
    /// </summary>
    public class LoadingAnimation : UserControl
    {
        private RotateTransform rotate = new RotateTransform();

        public LoadingAnimation()
        {
            Width = 40;
            Height = 40;
            Content = new Line { X1 = 20, Y1 = 4, X2 = 20, Y2 = 20, Stroke = Brushes.Gray, StrokeThickness = 4 };
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotate;
        }

        public void StartAnimation()
        {
            DoubleAnimation spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1));
            spin.RepeatBehavior = RepeatBehavior.Forever;
            rotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        }

        public void StopAnimation()
        {
            rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
