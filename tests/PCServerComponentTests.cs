/*
 * Tests the PC server's protocol parsers and gesture recognizer directly, with no network.
 * HttpPacket splits raw request bytes into a first line, a header map and content; PList turns a
 * plist XML stream into nested values. ServerStatus hands out UDP ports, and
 * SimpleGestureRecognition turns a stream of touch events, each keyed by a finger id, into clicks
 * and moves. Each recognizer keeps touch state between calls, so the order of events within a test
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using AirScreenPCServer;
using AirScreenPCServer.Control;
using Xunit;

namespace Tests
{
    public class PCServerComponentTests
    {
        [Fact]
        public void HttpPacketParsesRequestsAndRejectsABadLength()
        {
            // Content-Length 5 matches the five bytes of "hello".
            byte[] request = Encoding.UTF8.GetBytes("POST /play HTTP/1.1\r\nHost: 10.0.0.5:7000\r\nContent-Length: 5\r\n\r\nhello");
            Assert.True(HttpPacket.IsFullHeader(request, request.Length));
            HttpPacket packet = HttpPacket.CreateHttpPacketFromBuffer(request, request.Length);
            Assert.Equal("POST /play HTTP/1.1", packet.FirstLine);
            // The header was sent as "Host" but is looked up as "host", so keys are expected in
            // lower case.
            Assert.Equal("10.0.0.5:7000", packet.header["host"]);
            Assert.Equal("hello", Encoding.UTF8.GetString(packet.content));

            // Six body bytes against a declared length of 5 makes the parse give null.
            byte[] longer = Encoding.UTF8.GetBytes("POST /play HTTP/1.1\r\nContent-Length: 5\r\n\r\nhello!");
            Assert.Null(HttpPacket.CreateHttpPacketFromBuffer(longer, longer.Length));

            // There is no blank line after the headers, so the header is not complete yet.
            byte[] partial = Encoding.UTF8.GetBytes("GET / HTTP/1.1\r\nHost: a\r\n");
            Assert.False(HttpPacket.IsFullHeader(partial, partial.Length));
        }

        static PList LoadPList(string dict)
        {
            // Wraps the given key and value pairs in a full plist document with one top-level
            // dict.
            string xml = "<?xml version=\"1.0\"?><!DOCTYPE plist SYSTEM \"x.dtd\"><plist version=\"1.0\"><dict>" + dict + "</dict></plist>";
            return new PList(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void PListReadsNestedValuesAndRejectsUnsupportedElements()
        {
            // Covers each supported element: string, integer to int, real to float, true and false
            // to bool, dict to a nested PList, and array to List<object>.
            PList plist = LoadPList("<key>name</key><string>tv</string><key>width</key><integer>1920</integer>" +
                "<key>rate</key><real>2</real><key>on</key><true/>" +
                "<key>inner</key><dict><key>off</key><false/><key>list</key><array><integer>1</integer><string>b</string></array></dict>");

            Assert.Equal("tv", plist["name"]);
            Assert.Equal(1920, plist["width"]);
            Assert.Equal(2f, plist["rate"]);
            Assert.Equal(true, plist["on"]);
            PList inner = (PList)plist["inner"];
            Assert.Equal(false, inner["off"]);
            Assert.Equal(new List<object> { 1, "b" }, (List<object>)inner["list"]);

            // date is not supported, and the parse is expected to throw ArgumentException.
            Assert.Throws<ArgumentException>(() => LoadPList("<key>when</key><date>2020-01-01T00:00:00Z</date>"));

            // A plist writes reals with a point, whatever the machine's locale.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting uses a comma as the decimal mark, so a culture-dependent parse
            // would not read "1.5" as 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5f, LoadPList("<key>rate</key><real>1.5</real>")["rate"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ServerStatusHandsOutEachPortOnce()
        {
            ServerStatus status = new ServerStatus();
            // Each read of ClientUdpPort gives the next port, starting at 1800, so the getter
            // changes state.
            Assert.Equal(1800, status.ClientUdpPort);
            Assert.Equal(1801, status.ClientUdpPort);
        }

        [Fact]
        public void GestureTapAndDoubleTap()
        {
            SimpleGestureRecognition near = new SimpleGestureRecognition();
            // A single finger down reports a click at once, with a count of 1.
            SimpleTouchGesture tap = near.GetGesture(1, new Point(100, 100), SimpleTouchType.Down);
            Assert.Equal(SimpleGestureType.Click, tap.type);
            Assert.Equal(1, tap.clickCount);
            near.GetGesture(1, new Point(100, 100), SimpleTouchType.Up);
            // Down again 10 px right and 5 px down of the first tap counts as a double click at
            // the first tap's point.
            SimpleTouchGesture second = near.GetGesture(1, new Point(110, 105), SimpleTouchType.Down);
            Assert.Equal(2, second.clickCount);
            Assert.Equal(new Point(100, 100), second.clickPoint);

            SimpleGestureRecognition far = new SimpleGestureRecognition();
            far.GetGesture(1, new Point(100, 100), SimpleTouchType.Down);
            far.GetGesture(1, new Point(100, 100), SimpleTouchType.Up);
            // 200 px from the first tap is too far, so a new single click starts at the new point.
            SimpleTouchGesture other = far.GetGesture(1, new Point(300, 100), SimpleTouchType.Down);
            Assert.Equal(1, other.clickCount);
            Assert.Equal(new Point(300, 100), other.clickPoint);
        }

        [Fact]
        public void GestureTwoFingerMoveAndFiveFingers()
        {
            SimpleGestureRecognition two = new SimpleGestureRecognition();
            two.GetGesture(1, new Point(100, 100), SimpleTouchType.Down);
            two.GetGesture(2, new Point(200, 100), SimpleTouchType.Down);
            // The reported move is that of the two fingers' centre: (150,100) becomes (160,120)
            // when finger 1 moves by 20,40, giving 10 and 20.
            SimpleTouchGesture move = two.GetGesture(1, new Point(120, 140), SimpleTouchType.Move);
            Assert.Equal(SimpleGestureType.Move, move.type);
            Assert.Equal(2, move.pointCount);
            Assert.Equal(10, move.moveDx);
            Assert.Equal(20, move.moveDy);

            // One finger lifts and another touches down: the new pair starts from its own centre.
            two.GetGesture(2, new Point(200, 100), SimpleTouchType.Up);
            // Finger 1 is still at (120,140); the new pair with finger 3 reports no gesture on
            // touch-down.
            Assert.Equal(SimpleGestureType.None, two.GetGesture(3, new Point(400, 300), SimpleTouchType.Down).type);
            // Finger 3 moves 10 px, so the centre of the two fingers moves 5.
            Assert.Equal(5, two.GetGesture(3, new Point(410, 300), SimpleTouchType.Move).moveDx);

            SimpleGestureRecognition five = new SimpleGestureRecognition();
            SimpleTouchGesture last = null;
            for (int id = 1; id <= 5; id++)
            {
                // Fingers go down at x = 50 to 250; the fifth down is expected to report a click
                // counting five points.
                last = five.GetGesture(id, new Point(id * 50, 100), SimpleTouchType.Down);
            }
            Assert.Equal(SimpleGestureType.Click, last.type);
            Assert.Equal(5, last.pointCount);
        }
    }
}
