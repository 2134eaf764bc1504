// Stand-in for BaseLibS.Num.NumConstants: frequently used numeric constants.
namespace BaseLibS.Num
{
    public static class NumConstants
    {
        public static readonly double ln10 = System.Math.Log(10);
    }
}
