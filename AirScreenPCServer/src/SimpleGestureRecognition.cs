/*
 * Turns per-finger touch events into simple gestures: single and double clicks for one finger,
 * two-finger moves and a five-finger click. GetGesture is the entry point: it time-stamps each
 * event and routes it to AddDownPoint, AddMovePoint or AddUpPoint, which keep one SimpleTouchPoint
 * per finger id in touchPoints. It then picks a recognizer by how many fingers are tracked. A
 * single finger that lifts quickly is kept after Up so its next Down can be judged as a double
 * click; other fingers are dropped on Up, and when none remain all state resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AirScreenPCServer
{
    /// <summary>
    /// 触点类型
    /// </summary>
    enum SimpleTouchType
    {
        /// <summary>
        /// None is accepted by GetGesture but adds nothing, so it returns an unfilled gesture.
        /// </summary>
        Down,
        Move,
        Up,
        None
    }

    /// <summary>
    /// 手势类型
    /// </summary>
    enum SimpleGestureType
    {
        Click,
        Move,
        None
    }

    class SimpleGestureRecognition
    {
        /// <summary>
        /// Midpoints of the first two fingers, one appended per event while two fingers are
        /// tracked; cleared when a finger joins an existing touch and on Reset.
        /// </summary>
        List<Point> centerPoint;
        public SimpleGestureType originalType;
        public SimpleGestureType lastType;
        public SimpleGestureType currentType;

        /// <summary>
        /// Get1PointGesture also uses this as a hold limit: a finger whose record spans at least
        /// this many milliseconds is no longer kept for a double click.
        /// </summary>
        public double doubleClickTimeIntervalMs = 500.0; //双击最大间隔时间ms
        public double doubleClickMaxDistance = 30.0; //双击最大距离

        /// <summary>
        /// One entry per tracked finger id; the list count decides which recognizer
        /// GetGestureInternal runs.
        /// </summary>
        List<SimpleTouchPoint> touchPoints = null;

        public SimpleGestureRecognition()
        {
            centerPoint = new List<Point>();
            touchPoints = new List<SimpleTouchPoint>();
            originalType = SimpleGestureType.Click;
            lastType = SimpleGestureType.None;
            currentType = SimpleGestureType.None;
        }

        /// <summary>
        /// A Down for an unknown id starts a new finger; a Down for a known id appends to that
        /// finger's record, which is how a second tap of a kept single finger reaches the
        /// double-click test. Always returns true.
        /// </summary>
        public bool AddDownPoint(int id, Point p, DateTime dt)
        {
            SimpleTouchPoint item = touchPoints.Find(tp => tp.id == id);

            if (item == null)
            {
                item = new SimpleTouchPoint();
                item.id = id;
                item.type = SimplePointType.Single;
                item.isPreviousRelevant = true;
                item.isPointsUseful = true;

                item.Add(p, dt, SimpleTouchType.Down);
                touchPoints.Add(item);

                // From the second finger on, every tracked finger becomes Multi and not previously
                // relevant, so Get1PointGesture ignores it and GetGesture drops it on its Up.
                if (touchPoints.Count > 1)
                {
                    // Each new finger changes the pair, so the centre history starts again.
                    centerPoint.Clear();
                    for (int i = 0; i < touchPoints.Count; i++)
                    {
                        touchPoints[i].type = SimplePointType.Multi;
                        touchPoints[i].isPreviousRelevant = false;
                        touchPoints[i].isPointsUseful = true;
                    }
                }
            }
            else
            {
                item.Add(p, dt, SimpleTouchType.Down);
            }

            return true;
        }

        /// <summary>
        /// Move and Up events for an id with no Down on record return false, and GetGesture then
        /// skips recognition.
        /// </summary>
        public bool AddMovePoint(int id, Point p, DateTime dt)
        {
            SimpleTouchPoint item = touchPoints.Find(tp => tp.id == id);

            if (item != null)
            {
                return item.Add(p, dt, SimpleTouchType.Move);
            }

            return false;
        }

        public bool AddUpPoint(int id, Point p, DateTime dt)
        {
            SimpleTouchPoint item = touchPoints.Find(tp => tp.id == id);

            if (item != null)
            {
                return item.Add(p, dt, SimpleTouchType.Up);
            }

            return false;
        }

        /// <summary>
        /// GetGesture calls this only after the last tracked finger is removed.
        /// </summary>
        private void Reset()
        {
            centerPoint.Clear();
            touchPoints.Clear();
            originalType = SimpleGestureType.Click;
            lastType = SimpleGestureType.None;
            currentType = SimpleGestureType.None;
        }

        /// <summary>
        /// The event time comes from DateTime.Now, so double-click timing measures the gaps between
        /// calls to this method.
        /// </summary>
        public SimpleTouchGesture GetGesture(int id, Point p, SimpleTouchType tt)
        {
            SimpleTouchGesture item = new SimpleTouchGesture();
            DateTime dt = DateTime.Now;
            bool isAdded = false;

            switch (tt)
            {
                case SimpleTouchType.Down:
                    isAdded = AddDownPoint(id, p, dt);
                    break;
                case SimpleTouchType.Move:
                    isAdded = AddMovePoint(id, p, dt);
                    break;
                case SimpleTouchType.Up:
                    isAdded = AddUpPoint(id, p, dt);
                    break;
                default:
                    break;
            }

            // For None, or an event the Add methods reject, the fresh gesture created above is
            // returned unchanged.
            if (isAdded)
            {
                item = GetGestureInternal(touchPoints);
            }

            // Removal comes after recognition so the Up itself is still seen. Example: with two
            // fingers down, lifting one leaves a single Multi finger, which Get1PointGesture
            // ignores until it too is lifted.
            if (tt == SimpleTouchType.Up)
            {
                SimpleTouchPoint singleTouchPoint = touchPoints.Find(tp => tp.id == id);
                if (singleTouchPoint != null)
                {
                    if (singleTouchPoint.type == SimplePointType.Multi || singleTouchPoint.isPreviousRelevant == false)
                    {
                        singleTouchPoint.Reset();
                        touchPoints.Remove(singleTouchPoint);

                        if (touchPoints.Count == 0)
                        {
                            Reset();
                        }
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Only one, two or exactly five tracked fingers have recognizers; three, four, or six and
        /// more give an unfilled gesture.
        /// </summary>
        private SimpleTouchGesture GetGestureInternal(List<SimpleTouchPoint> tps)
        {
            SimpleTouchGesture singleTouchGesture = new SimpleTouchGesture();

            if (tps.Count == 1)
            {
                singleTouchGesture = Get1PointGesture(tps.First());
            }
            else if (tps.Count == 2)
            {
                singleTouchGesture = Get2PointGesture(tps);
            }
            else if (tps.Count == 5)
            {
                singleTouchGesture = Get5PointGesture(tps);
            }

            return singleTouchGesture;
        }

        /// <summary>
        /// Every accepted event on a Single finger, Down and Move included, yields a Click with
        /// clickCount 1 at the latest point unless the double-click test upgrades it. After a
        /// double click, isPointsUseful is false and later events for this finger return an
        /// unfilled gesture.
        /// </summary>
        public SimpleTouchGesture Get1PointGesture(SimpleTouchPoint tp)
        {
            SimpleTouchGesture stg = new SimpleTouchGesture();

            if (tp.isPointsUseful == false)
            {
                return stg;
            }

            if (tp.type != SimplePointType.Single)
            {
                return stg;
            }

            if (tp.points.Count < 1)
            {
                return stg;
            }

            stg.clickCount = 1;
            stg.clickPoint = tp.points.Last();

            // More Downs than Ups with at least one Up means the finger was pressed again after a
            // lift; the latest entry is then compared, in time and position, with the entry at
            // index times.Count minus the three counts.
            if ((tp.downCount > tp.upCount) && (tp.upCount > 0))
            {
                DateTime dtUp = tp.times.Last();
                TimeSpan ts = dtUp.Subtract(tp.times[tp.times.Count - tp.upCount - tp.downCount - tp.moveCount]);
                // Both limits are strict: a second press 30 units away, say from (0,0) to (18,24),
                // stays a single click, and so does one 500 ms later.
                if ((ts.TotalMilliseconds < doubleClickTimeIntervalMs) 
                    && (GetDistance(tp.points.Last(), tp.points[tp.times.Count - tp.upCount - tp.downCount - tp.moveCount]) < doubleClickMaxDistance))
                {
                    stg.clickCount = 2;
                    // The double click is reported at that earlier entry, not at the latest
                    // position.
                    stg.clickPoint = tp.points[tp.points.Count - tp.upCount - tp.downCount - tp.moveCount];
                    tp.isPointsUseful = false;
                }
                else
                {
                    stg.clickCount = 1;
                    stg.clickPoint = tp.points.Last();
                }

                // After a second press, double click or not, the finger is dropped on its next Up.
                tp.isPreviousRelevant = false;
            }

            // With every press lifted, a finger that moved five or more times or spans 500 ms or
            // more from first to last entry is dropped on Up instead of being kept for a double
            // click.
            if (tp.downCount == tp.upCount)
            {
                if ((tp.moveCount >= 5)
                    || (tp.times.Last().Subtract(tp.times.First()).TotalMilliseconds >= doubleClickTimeIntervalMs))
                {
                    tp.isPreviousRelevant = false;
                }
            }
            
            stg.type = SimpleGestureType.Click;
            return stg;
        }

        /// <summary>
        /// Appends the midpoint of the latest points of the first two fingers, whichever finger
        /// sent the event, and reports the change between the last two midpoints. Example: fingers
        /// at (0,0) and (10,0) give (5,0); then (2,4) and (12,4) give (7,4), so moveDx is 2 and
        /// moveDy is 4.
        /// </summary>
        public SimpleTouchGesture Get2PointGesture(List<SimpleTouchPoint> tps)
        {
            SimpleTouchGesture stg = new SimpleTouchGesture();

            if (tps.Count < 2)
            {
                return stg;
            }

            SimpleTouchPoint tp1 = tps[0];
            SimpleTouchPoint tp2 = tps[1];

            Point p1 = tp1.points.Last();
            Point p2 = tp2.points.Last();

            centerPoint.Add(new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0));

            // The first event after the history is cleared has nothing to compare with, so it
            // returns an unfilled gesture.
            if (centerPoint.Count < 2)
            {
                return stg;
            }

            Point p3 = centerPoint[centerPoint.Count - 2];
            Point p4 = centerPoint.Last();

            stg.type = SimpleGestureType.Move;
            stg.pointCount = 2;

            stg.moveDx = p4.X - p3.X;
            stg.moveDy = p4.Y - p3.Y;
            return stg;
        }

        /// <summary>
        /// Reports a five-finger Click on every event while exactly five fingers are tracked, not
        /// only on Up.
        /// </summary>
        public SimpleTouchGesture Get5PointGesture(List<SimpleTouchPoint> tps)
        {
            SimpleTouchGesture stg = new SimpleTouchGesture();

            if (tps.Count == 5)
            {
                stg.type = SimpleGestureType.Click;
                stg.pointCount = 5;
            }

            return stg;
        }

        /// <summary>
        /// Euclidean distance; for (0,0) and (3,4) it is 5.
        /// </summary>
        public static double GetDistance(Point p1, Point p2)
        {
            return Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));
        }
    }
}
