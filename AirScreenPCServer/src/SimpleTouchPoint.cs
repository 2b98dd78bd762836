using System;
using System.Collections.Generic;
using System.Windows;

namespace AirScreenPCServer
{
    /// <summary>
    /// Single: the only finger down. Multi: one of several fingers down together.
    /// </summary>
    enum SimplePointType
    {
        Single,
        Multi
    }

    /// <summary>
    /// Every point and time of one finger, in order, with the count of each touch type.
    /// </summary>
    class SimpleTouchPoint
    {
        public int id;
        public SimplePointType type;
        public bool isPreviousRelevant;
        public bool isPointsUseful;
        public List<Point> points = new List<Point>();
        public List<DateTime> times = new List<DateTime>();
        public int downCount;
        public int moveCount;
        public int upCount;

        public bool Add(Point p, DateTime dt, SimpleTouchType touchType)
        {
            points.Add(p);
            times.Add(dt);
            if (touchType == SimpleTouchType.Down)
            {
                downCount++;
            }
            else if (touchType == SimpleTouchType.Move)
            {
                moveCount++;
            }
            else if (touchType == SimpleTouchType.Up)
            {
                upCount++;
            }
            return true;
        }

        public void Reset()
        {
            points.Clear();
            times.Clear();
            downCount = 0;
            moveCount = 0;
            upCount = 0;
        }
    }

    /// <summary>
    /// A recognised gesture; type None when nothing was recognised.
    /// </summary>
    class SimpleTouchGesture
    {
        public SimpleGestureType type = SimpleGestureType.None;
        public int clickCount;
        public Point clickPoint;
        public int pointCount;
        public double moveDx;
        public double moveDy;
    }
}
