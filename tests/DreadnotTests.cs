/*
 * Tests the dreadnot script: key presses toggle ped clothing components, its INI field lookup, and
 * the case where the INI file is missing.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class DreadnotTests
    {
        [Fact]
        public void EachKeyTogglesItsComponent()
        {
            // The first output line is skipped. Two F5 presses set component 8 on ped 1 (the
            // player) to drawable 0 and then 1, F6 sets component 11, and A prints nothing.
            var output = Host.Run("key F5\nkey F5\nkey F6\nkey A\n");
            Assert.Equal(new[]
            {
                "SET_PED_COMPONENT_VARIATION(1, 8, 0, 0, 0)", "SET_PED_COMPONENT_VARIATION(1, 8, 1, 0, 0)",
                "SET_PED_COMPONENT_VARIATION(1, 11, 0, 0, 0)"
            }, output.Skip(1));
        }

        [Fact]
        public void FindSuitFieldTakesTheFirstLineWithOneEquals()
        {
            string ini = Path.GetTempFileName();
            // The first line is skipped because it holds two equals signs; the second is trimmed
            // to 116.
            File.WriteAllText(ini, "Key1=1=2\nKey1 = 116 \n");
            Assert.Equal("116", dreadnot.Main.findSuitField(ini, "Key1"));
            Assert.Null(dreadnot.Main.findSuitField(ini, "Key2"));
        }

        [Fact]
        public void AKeyPressWithoutTheIniFileDoesNothing()
            => Assert.Equal(new[] { "subtitle: Configs loaded." }, Host.Run("key F5\n", "dreadnot.ini"));
    }
}
