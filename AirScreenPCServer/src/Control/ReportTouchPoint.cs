namespace AirScreenPCServer.Control
{
    /// <summary>
    /// A touch point waiting to be reported to the client.
    /// </summary>
    class ReportTouchPoint
    {
        public int id;
        public int x;
        public int y;
        public SimpleTouchType type;
        public bool needSend;

        public ReportTouchPoint(int id, int x, int y, SimpleTouchType type, bool needSend)
        {
            this.id = id;
            this.x = x;
            this.y = y;
            this.type = type;
            this.needSend = needSend;
        }
    }
}
