// Stand-in for the outside library's plot symbols: each is a closed outline around a point.
namespace BaseLibS.Graph {
    public class SymbolType {
        private readonly int[] unitX, unitY;
        private SymbolType(int[] unitX, int[] unitY) {
            this.unitX = unitX;
            this.unitY = unitY;
        }

        public static readonly SymbolType Square = new SymbolType(new[] {-1, 1, 1, -1}, new[] {-1, -1, 1, 1});

        /// <summary>The outline's pixel offsets from the point, for a symbol size pixels wide.</summary>
        public void GetPath(int size, out int[] pathX, out int[] pathY) {
            int h = System.Math.Max(1, size / 2);
            pathX = new int[unitX.Length];
            pathY = new int[unitY.Length];
            for (int i = 0; i < unitX.Length; i++) {
                pathX[i] = unitX[i] * h;
                pathY[i] = unitY[i] * h;
            }
        }
    }
}
