/*
 * Declares the non-parallel collection shared with the updater tests. Checks that a WinReg value
 * reads back after it is set, and that GetWinReg returns the given default after deletion or when
 * the value was never set.
 */
using Updater.Utils;
using Xunit;

namespace FairlyUpdater.Tests
{
    [CollectionDefinition("registry and current folder", DisableParallelization = true)]
    public class RegistryAndCurrentFolder { }

    [Collection("registry and current folder")]
    public class WinRegTests
    {
        [Fact]
        public void ValueReadsBackUntilDeletedThenDefault()
        {
            WinReg.SetWinReg("_test_FairlyPlay", "1.2.3");
            Assert.Equal("1.2.3", WinReg.GetWinReg("_test_FairlyPlay", "0.0.0"));
            WinReg.DeleteWinReg("_test_FairlyPlay");
            Assert.Equal("0.0.0", WinReg.GetWinReg("_test_FairlyPlay", "0.0.0"));
            Assert.Equal("0.0.0", WinReg.GetWinReg("_never_set_FairlyPlay", "0.0.0"));
        }
    }
}
