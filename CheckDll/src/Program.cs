/*
 * Constructs one XGBClassifier and discards it, so only its constructor runs.
 */
using XGBoost;

namespace CheckDll
{
    class Program
    {
        static void Main()
        {
            new XGBClassifier(3, 0.1f, 100, true, "binary:logistic", -1, 0f, 1, 0, 1f, 1f, 1f, 0f, 1f, 1f, 0.5f, 0, float.NaN, 0);
        }
    }
}
