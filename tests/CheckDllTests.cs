/*
 * Runs CheckDll.exe with no arguments and expects exit code zero.
 */
using Xunit;

namespace Tests
{
    public class CheckDllTests
    {
        [Fact]
        public void CheckDllMakesTheClassifierAndExitsZero()
        {
            Assert.Equal(0, ProgramRunner.Run("CheckDll.exe", "", out string output));
        }
    }
}
