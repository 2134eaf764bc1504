/*
 * Names the side or sides for padding; Both is the zero default.
 */
namespace Utils.Predict
{
    public enum PaddingType
    {
        Both,
        Left,
        Right
    }
}
