/*
 * Tests the particle and prop-attach script: config loading, the 500 ms scan, looped effects on
 * configured props near the player, attaching rule props to configured peds, and load errors shown
 * as a subtitle.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class ParticleTests
    {
        private const string Start = "START_PARTICLE_FX_LOOPED_ON_ENTITY(";

        [Fact]
        public void LoadsBothConfigsAtStart()
            => Assert.Equal("subtitle: Configs loaded.", Host.Run("")[0]);

        [Fact]
        public void StartsOneLoopedEffectOnEachNearConfiguredProp()
        {
            // Handles go player 1, then props 2, 3 and 4, and Skip(4) drops the subtitle and the
            // three "prop N" lines. Prop 3 is too far away and prop 4's model has no rule, so only
            // prop 2 gets an effect. The first load check fails because the stub streams the asset
            // in only at the next wait.
            var output = Host.Run("prop prop_beach_fire 10 0 0\nprop prop_beach_fire 600 0 0\nprop prop_a 5 0 0\nwait 500\nwait 500\n");
            Assert.Equal(new[]
            {
                "REQUEST_NAMED_PTFX_ASSET(core)", "HAS_NAMED_PTFX_ASSET_LOADED(core)", "HAS_NAMED_PTFX_ASSET_LOADED(core)",
                "USE_PARTICLE_FX_ASSET(core)", Start + "ent_amb_beach_campfire, 2, 0, 0, 0, 0, 0, 0, 1, False, False, False)",
                "DOES_ENTITY_EXIST(2)"
            }, output.Skip(4));
        }

        [Fact]
        public void AttachesTheNearestFreeRulePropToEachConfiguredPedOnce()
        {
            // Peds get handles 2 and 3 and bottles get 4 (z 5) and 5 (z 2). Ped 2 takes the nearer
            // bottle 5. For ped 3, bottle 5 is nearer (about 10.2 against 11.2), but it is already
            // taken, so ped 3 gets bottle 4.
            var output = Host.Run("ped a_m_y_skater_01 50 0 0\nped a_m_y_skater_01 60 0 0\nprop prop_cs_beer_bot_01 50 0 5\n"
                + "prop prop_cs_beer_bot_01 50 0 2\nwait 500\nwait 500\n");
            Assert.Equal(new[] { "attach 5 to ped 2 bone 57005 at 0.1 0 0", "attach 4 to ped 3 bone 57005 at 0.1 0 0" },
                output.Where(line => line.StartsWith("attach")));
        }

        /// <summary>
        /// A ped 501 units from the player, or a bottle 121 units above its ped, each lies just
        /// outside a scan radius.
        /// </summary>
        [Theory]
        [InlineData("ped a_m_y_skater_01 501 0 0\nprop prop_cs_beer_bot_01 501 0 1\nwait 500\n")]
        [InlineData("ped a_m_y_skater_01 50 0 0\nprop prop_cs_beer_bot_01 50 0 121\nwait 500\n")]
        public void AttachesNothingBeyondTheScanDistances(string input)
            => Assert.DoesNotContain(Host.Run(input), line => line.StartsWith("attach"));

        [Fact]
        public void ScansEvery500Ms()
        {
            // Prop 3 appears after 499 ms. The effect on prop 2 starts only once wait 1 brings
            // game time to 500, so its line follows "prop 3".
            var output = Host.Run("prop prop_beach_fire 10 0 0\nwait 499\nprop prop_a 0 0 0\nwait 1\n").ToList();
            Assert.True(output.FindIndex(line => line.StartsWith(Start)) > output.IndexOf("prop 3"));
        }

        [Fact]
        public void TheFirstLineWinsForARepeatedModel()
        {
            // Both lines name prop_a, and only fx_one from the first line is used.
            var output = Host.Run("prop prop_a 10 0 0\nwait 500\n", "propQUADEVEL.txt", "prop_a, core, fx_one\nprop_a, other, fx_two\n");
            Assert.StartsWith(Start + "fx_one, 2,", output.Last());
        }

        /// <summary>
        /// The first output line is always the load subtitle, and each case checks only how it
        /// starts.
        /// </summary>
        [Theory]
        [InlineData("propQUADEVEL.txt", null, "subtitle: Load error: Missing ")]
        [InlineData("propQUADEVEL.txt", "prop_a, core\n", "subtitle: Load error: Bad line (need 3")]
        [InlineData("pedQUADEVEL.txt", "a,b,1,0,0\n", "subtitle: Load error: Bad line (need 6")]
        [InlineData("pedQUADEVEL.txt", "a,b,hand,0,0,0\n", "subtitle: Load error: bone_id must be int")]
        [InlineData("pedQUADEVEL.txt", "a,b,1,0,x,0\n", "subtitle: Load error: Offsets must be floats")]
        [InlineData("pedQUADEVEL.txt", null, "subtitle: Configs loaded.")]
        public void ReportsWhatLoadingFound(string file, string text, string subtitle)
            => Assert.StartsWith(subtitle, Host.Run("", file, text)[0]);
    }
}
