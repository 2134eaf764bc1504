namespace DorleRaLib.Forms.HeatMap
{
    /// <summary>
    /// A drag of the zoom window inside the heat map's overview: where the press started and where
    /// the window was then. It moves from Start until Reset.
    /// </summary>
    internal class NavigatorData
    {
        private bool moving;
        public int StartX { get; private set; }
        public int StartY { get; private set; }
        public int StartOffsetX { get; private set; }
        public int StartOffsetY { get; private set; }

        public void Start(int x, int y, int offsetX, int offsetY)
        {
            StartX = x;
            StartY = y;
            StartOffsetX = offsetX;
            StartOffsetY = offsetY;
            moving = true;
        }

        public void Reset()
        {
            moving = false;
        }

        public bool IsMoving()
        {
            return moving;
        }
    }
}
