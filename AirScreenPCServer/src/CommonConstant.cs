namespace AirScreenPCServer
{
    static class CommonConstant
    {
        public const int TimeInterval_1000_Millisecond = 1000;
        public const int TimeInterval_2000_Millisecond = 2000;
    }
}
