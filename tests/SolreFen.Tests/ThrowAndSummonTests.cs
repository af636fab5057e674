/*
 * Drives the console host with scripted commands and checks its printed transcript for the thrown
 * trident, the bident's hellfire, and the scarf's summoned companion. Each test builds one
 * newline-separated script, runs it against a fresh config directory, then cuts the output into
 * per-command pieces with Segments or Printed and asserts on the lines each command produced.
 * Order within a script matters: assertions index the repeated show commands by position.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SolreFen.Tests.HostConsole;

namespace SolreFen.Tests
{
    /// <summary>Trident of Retribution, Accursed Bident and Explorer's Scarf, each seen in the console.</summary>
    public class ThrowAndSummonTests
    {
        /// <summary>What the console printed for each command, by the command's line.</summary>
        static string[] Segments(string output) => output.Split("\n> ");

        [Fact]
        public void TridentIsThrownWhileReadyAndFliesBack()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(),
                "seed 1\nspawn p Commando Player\nspawn e Beetle Monster 0 0 10\ngive p Trident\nstep 0.1\nshow p\nprimary p\nprimary p\nstep 0.5\nshow p\nstep 1\nshow p");

            // Three show commands run, so index 0 is before the throw, 1 is mid-flight and 2 is
            // after the return.
            var shows = Segments(output).Where(s => s.StartsWith("show p")).ToArray();
            Assert.Contains("buffRobTridentReady x1", shows[0]);
            Assert.Contains("DisplayTrident(Clone) [Model shown]", shows[0]);
            // The first primary throws and the second finds the trident not ready; together with
            // the count below, exactly one projectile line appears at all.
            Assert.Single(Regex.Matches(output, "projectile RobTridentProjectile fired by p at \\(0.00, 1.00, 0.00\\): damage 48\n"));
            Assert.Equal(1, Regex.Matches(output, "projectile RobTridentProjectile").Count);
            var flight = Printed(output, "step 0.5");
            // The flight step covers the hit, the explosion and the orb setting off back to the
            // thrower.
            Assert.Matches("e takes [0-9.]+ damage", flight);
            Assert.Contains("RobTridentProjectile(Clone) explodes", flight);
            Assert.Contains("orb TridentOrb flies", flight);
            Assert.DoesNotContain("buffRobTridentReady", shows[1]);
            Assert.Contains("DisplayTrident(Clone) [Model hidden]", shows[1]);
            Assert.Contains("orb TridentOrb arrives", Printed(output, "step 1"));
            Assert.Contains("effect RobTridentReturnEffect", Printed(output, "step 1"));
            Assert.Contains("buffRobTridentReady x1", shows[2]);
            Assert.Contains("DisplayTrident(Clone) [Model shown]", shows[2]);
        }

        [Fact]
        public void LosingTheTridentTakesItsReadinessAndItsDisplay()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(),
                "spawn p Commando Player\ngive p Trident\nstep 0.1\nremove p Trident\nstep 0.1\nshow p\nprimary p");

            // The trident was removed before this show, so no buff, behaviour or display model may
            // be left; the primary after it must fire nothing.
            var show = Printed(output, "show p");
            Assert.DoesNotContain("buffRobTridentReady", show);
            Assert.DoesNotContain("TridentBehavior", show);
            Assert.DoesNotContain("DisplayTrident", show);
            Assert.DoesNotContain("projectile", output);
        }

        [Fact]
        public void BidentLeavesHellfireThatBlastsThreeTimesAndReturns()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(),
                "seed 1\nspawn p Commando Player\nspawn e Beetle Monster 0 0 10\ngive p Bident\nstep 0.1\nshow p\nprimary p\nprimary p\nstep 0.5\nshow p\nstep 0.26\nstep 0.26\nstep 0.26\nstep 1\nshow p");

            var shows = Segments(output).Where(s => s.StartsWith("show p")).ToArray();
            Assert.Contains("buffRobBidentReady x1", shows[0]);
            Assert.Contains("DisplayBident(Clone) [Model shown]", shows[0]);
            // The projectile carries damage 12, the same amount each hellfire blast deals later.
            Assert.Equal(1, Regex.Matches(output, "projectile RobBidentProjectile fired by p at \\(0.00, 1.00, 0.00\\): damage 12\n").Count);
            Assert.Equal(1, Regex.Matches(output, "projectile RobBidentProjectile").Count);
            var impact = Printed(output, "step 0.5");
            Assert.Contains("projectile RobBidentHellfire fired by p", impact);
            Assert.Contains("orb BidentOrb flies", impact);
            // The projectile's own impact does no 12-point hit in this step; all such hits must
            // come from the hellfire ticks.
            Assert.DoesNotContain("e takes 12 damage", impact);
            Assert.Contains("DisplayBident(Clone) [Model hidden]", shows[1]);
            // One hellfire blast in each quarter second, with its effect and sound, and no more after.
            foreach (var tick in Segments(output).Where(s => s.StartsWith("step 0.26")))
            {
                // Each 0.26 s step spans one quarter-second tick, so the three steps cover 0.78 s
                // and see three separate blasts.
                Assert.Single(Regex.Matches(tick, "e takes 12 damage"));
                Assert.Contains("effect RobBidentImpact", tick);
                Assert.Contains("sound Play_env_meridian_lunarStorm_bolt_strike at RobBidentHellfire", tick);
            }
            // After the third blast the hellfire is spent, so the long final step shows no damage
            // at all.
            Assert.DoesNotContain("takes", Printed(output, "step 1"));
            Assert.Contains("orb BidentOrb arrives", output);
            Assert.Contains("buffRobBidentReady x1", shows[2]);
            Assert.Contains("DisplayBident(Clone) [Model shown]", shows[2]);
        }

        [Fact]
        public void ScarfSummonsChipWhoRoarsComesBackAndLeavesWithTheScarves()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(),
                "seed 1\nspawn p Commando Player\nspawn e Beetle Monster 0 0 30\nspawn far Beetle Monster 0 0 80\ngive p ExplorersScarf 2\nstep 1\nshow Chip\n" +
                "step 59.5\nshow Chip\nkill Chip\nstep 29.5\nstep 1\nshow Chip\nremove p ExplorersScarf 2\nstep 1\nobjects");

            // Printed picks the first step 1, the one right after the scarves are given.
            var summoned = Printed(output, "step 1");
            Assert.Contains("director spawns RobFriendMaster(Clone)", summoned);
            Assert.Contains("sound sfx_chip_spawn", summoned);
            var chip = Printed(output, "show Chip");
            // Chip must be at full health and armour, on the player team; the three captures are
            // its x, y and z.
            var at = Regex.Match(chip, @"health 800/800, armor 500, .*team Player, at \((\S+), (\S+), (\S+)\)");
            Assert.True(at.Success, chip);
            float x = float.Parse(at.Groups[1].Value.TrimEnd(','), CultureInfo.InvariantCulture), z = float.Parse(at.Groups[3].Value, CultureInfo.InvariantCulture);
            // Only x and z are used, so this is the horizontal distance from the origin; for
            // example x 3 and z 4 give 5, inside 2.9 to 40.
            Assert.InRange(MathF.Sqrt(x * x + z * z), 2.9f, 40f);
            Assert.Contains("items: ITEM_ADAPTIVEARMOR_NAME x1, Explorer's Scarf x1", chip);
            Assert.Contains("model mdlBeetle, scale (1.40, 1.40, 1.40)", chip);

            var roar = Printed(output, "step 59.5");
            Assert.Contains("Body state ChipMegaRoar", roar);
            Assert.Contains("sound sfx_chip_roar", roar);
            Assert.Contains("e is stunned for 1 s", roar);
            // The roar stuns e at z 30 but only damages far at z 80 without stunning it.
            Assert.Contains("far takes 1 damage", roar);
            Assert.DoesNotContain("far is stunned", roar);

            // Chip was killed just before; 29.5 s later no new Chip has spawned yet.
            Assert.DoesNotContain("director spawns", Printed(output, "step 29.5"));
            // The last step 1 that mentions the director is the later one, so the respawn falls
            // between 29.5 and 30.5 s after the kill.
            Assert.Contains("director spawns RobFriendMaster(Clone)", Segments(output).Last(s => s.StartsWith("step 1\n") && s.Contains("director")));
            Assert.Contains("health 800/800", Segments(output).Where(s => s.StartsWith("show Chip")).Last());

            // Removing both scarves kills Chip, and the object list then keeps the player's master
            // but nothing named RobFriend.
            Assert.Contains("dies", Printed(output, "remove p ExplorersScarf 2"));
            var objects = Printed(output, "objects");
            Assert.DoesNotContain("RobFriend", objects);
            Assert.Contains("pMaster", objects);
        }
    }
}
