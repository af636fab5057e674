/*
 * Checks the items that act through pickups or timed heals: the Well-Done Steak (FreshMeat), the
 * Perfect Apple and the Chorus Fruit. Each test joins its commands with Lines, runs them in a
 * fresh process and reads the output command by command with Printed, passing an occurrence number
 * where a command repeats. Pickups are taken by moving the player onto the drop's spot and
 * stepping 0.1 s, and two tests first write a config file to switch an item's options.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SolreFen.Tests.HostConsole;

namespace SolreFen.Tests
{
    public class PickupTests
    {
        /// <summary>
        /// Joins with line breaks only; HostConsole.Run appends the final newline and quit.
        /// </summary>
        static string Lines(params string[] commands) => string.Join("\n", commands);

        [Fact]
        public void SteakDropsOnKillAndItsStacksMakeSkillHitsCritical()
        {
            // The victim dies 3 units ahead, so the steak lands at (0, 1, 3); e2 stands farther
            // off at z 9 to take the skill hits.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Lines(
                "spawn p Commando Player", "spawn e Beetle Monster 0 0 3", "give p FreshMeat", "kill e p", "objects",
                "move p 0 0 3", "step 0.1", "show p", "objects",
                "spawn e2 Beetle Monster 0 0 9", "damage p e2 10 false 1 - Primary", "damage p e2 10 false 1 - Secondary", "damage p e2 10", "show p",
                "remove p FreshMeat", "show p"));

            Assert.Contains("RobMeat(Clone) at (0.00, 1.00, 3.00)", Printed(output, "objects"));
            var eat = Printed(output, "step 0.1");
            Assert.Contains("p picks up (HealthSmall)", eat);
            Assert.Contains("message received: SyncMeatEffect", eat);
            Assert.Contains("overlay on mdlCommandoDualies", eat);
            // One steak gives three stacks.
            Assert.Contains("buffs: buffRobMeat x3", Printed(output, "show p"));
            Assert.Contains("behaviours: FreshMeatBodyBehavior\n", Printed(output, "show p"));
            // The eaten steak is gone from the world.
            Assert.DoesNotContain("RobMeat(Clone)", Printed(output, "objects", 2));
            // With stacks up, the Primary and Secondary hits of 10 land as crits of 20, while the
            // plain hit stays at 10.
            Assert.Contains("e2 takes 20 damage (crit)", Printed(output, "damage p e2 10 false 1 - Primary"));
            Assert.Contains("e2 takes 20 damage (crit)", Printed(output, "damage p e2 10 false 1 - Secondary"));
            Assert.Contains("e2 takes 10 damage:", Printed(output, "damage p e2 10"));
            // The count falls from 3 to 1 over the two critical skill hits; the plain hit leaves
            // it.
            Assert.Contains("buffs: buffRobMeat x1", Printed(output, "show p", 2));
            // The holder's glow goes with its behaviour once the steak is gone.
            Assert.Contains("overlay matFullCrit(Clone) off mdlCommandoDualies", Printed(output, "remove p FreshMeat"));
            // Nothing may follow the label, so the behaviour list is empty.
            Assert.Matches(new Regex(@"behaviours: *$", RegexOptions.Multiline), Printed(output, "show p", 3));
        }

        /// <summary>
        /// Runs once with an at-cap steak eaten for nothing and once with Lingering Meat on, where
        /// such a steak stays on the ground.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SteakAtTheCapIsEatenForNothingOrLingers(bool lingering)
        {
            var dir = HostConsole.NewConfigDir();
            // The file holds only this one key under the steak's section.
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), $"[Item: FreshMeat]\nLingering Meat = {lingering.ToString().ToLowerInvariant()}\n");
            // Drops fall at z 3, 20 and 30, each walked onto: the first fills the cap of 3, the
            // second meets a full cap, and the third comes after a second steak item has raised
            // the cap to 6.
            var output = HostConsole.Run(dir, Lines(
                "spawn p Commando Player", "give p FreshMeat", "spawn e Beetle Monster 0 0 3", "kill e p", "move p 0 0 3", "step 0.1",
                "spawn e2 Beetle Monster 0 0 20", "kill e2 p", "move p 0 0 20", "step 0.1", "show p", "objects",
                "give p FreshMeat", "step 0.1", "show p",
                "spawn e3 Beetle Monster 0 0 30", "kill e3 p", "move p 0 0 30", "step 0.1", "show p", "objects"));

            Assert.Contains("buffs: buffRobMeat x3", Printed(output, "show p"));
            // Without lingering the z 20 steak is consumed with no gain; with it, the steak stays
            // where it fell.
            Assert.Equal(lingering, Printed(output, "objects").Contains("RobMeat(Clone) at (0.00, 1.00, 20.00)"));
            // The lingering steak is eaten once a second steak raises the cap to 6.
            Assert.Contains(lingering ? "buffs: buffRobMeat x6" : "buffs: buffRobMeat x3", Printed(output, "show p", 2));
            // The third drop leaves 6 in both cases: without lingering the z 30 steak itself lifts
            // 3 to 6.
            Assert.Contains("buffs: buffRobMeat x6", Printed(output, "show p", 3));
            // With lingering on, the z 30 steak meets a full cap of 6 and stays.
            Assert.Equal(lingering, Printed(output, "objects", 2).Contains("RobMeat(Clone) at (0.00, 1.00, 30.00)"));
            // The z 20 steak is gone in both cases by now.
            Assert.DoesNotContain("RobMeat(Clone) at (0.00, 1.00, 20.00)", Printed(output, "objects", 2));
        }

        [Fact]
        public void AppleDropsOnceFromAVictimAndHealsAndCleansesWhoTouchesIt()
        {
            // The 60-damage hit leaves the player slowed at 50/110, and two hits on e with two
            // apples held make the drop checked below.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Lines(
                "spawn p Commando Player", "spawn e Beetle Monster 0 0 5", "give p PerfectApple 2", "give p Bident", "damage e p 60 false 1 SlowOnHit", "show p",
                "damage p e 10", "damage p e 10", "objects", "move p 0 0 5", "step 0.1", "show p", "objects"));

            Assert.Contains("buffs: bdSlow60 x1", Printed(output, "show p"));
            // Exactly one apple, at the victim's spot, despite the two hits.
            Assert.Single(Regex.Matches(Printed(output, "objects"), @"^  RobApple\(Clone\) at \(0\.00, 1\.00, 5\.00\)", RegexOptions.Multiline));
            var eat = Printed(output, "step 0.1");
            // 2 apples: 16 + 6% of 110.
            Assert.Contains("p heals 22.6: health 72.6/110", eat);
            Assert.Contains("p is cleansed", eat);
            Assert.Contains("message received: SyncAppleHealEffect", eat);
            // The cleanse takes the slow but leaves the Bident ready.
            Assert.Matches(new Regex(@"buffs: buffRobBidentReady x1$", RegexOptions.Multiline), Printed(output, "show p", 2));
            Assert.DoesNotContain("RobApple(Clone)", Printed(output, "objects", 2));
        }

        [Fact]
        public void LegacyAppleHealsOnATimerAndAlternateSfxSwapsTheSounds()
        {
            // Legacy makes the apple a timed heal with no drop; Alternate SFX changes the sounds,
            // checked on the apple and on a Chorus Fruit given to q.
            var dir = HostConsole.NewConfigDir();
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[Item: PerfectApple]\nLegacy = true\nAlternate SFX = true\n");
            // The first heal comes within 0.1 s of giving the apples, and the 13.8 s and 0.2 s
            // steps fall on either side of the next heal.
            var output = HostConsole.Run(dir, Lines(
                "spawn p Commando Player", "spawn e Beetle Monster 0 0 5", "damage e p 60 false 1 SlowOnHit", "give p PerfectApple 2", "step 0.1",
                "damage p e 10", "objects", "step 13.8", "step 0.2",
                "spawn q Commando Player 40 0 40", "give q ChorusFruit", "step 0.04"));

            var first = Printed(output, "step 0.1");
            // 8 + 3% of 110, and the woodsprite effect instead of the apple sound.
            Assert.Contains("p heals 11.3: health 61.3/110", first);
            Assert.Contains("p is cleansed", first);
            Assert.Contains("effect WoodSpriteHeal", first);
            Assert.DoesNotContain("sound sfx_rob_apple at p", first);
            // In legacy mode the hit on e drops no apple.
            Assert.DoesNotContain("RobApple(Clone)", Printed(output, "objects"));
            // 20 s shortened by 30% for the second apple.
            Assert.DoesNotContain("p heals", Printed(output, "step 13.8"));
            Assert.Contains("p heals 11.3", Printed(output, "step 0.2"));
            // Under Alternate SFX, q's Chorus Fruit plays the blink but no crunch.
            var chorus = Printed(output, "step 0.04");
            Assert.Contains("sound sfx_rob_chorus_blink at q", chorus);
            Assert.DoesNotContain("crunch", chorus);
        }

        [Fact]
        public void ChorusFruitHealsAndWarpsAPlayerEveryTwentySeconds()
        {
            // m is a Commando on the monster team; holding two fruits gives it neither heal nor
            // warp.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Lines(
                "spawn p Commando Player", "spawn m Commando Monster 30 0 30", "damage m p 60", "give p ChorusFruit 2", "give m ChorusFruit 2",
                "step 0.1", "objects", "step 19.8", "step 0.2", "remove p ChorusFruit 2", "show p", "step 20"));

            var first = Printed(output, "step 0.1");
            // 2 fruits: 20 + 10% of 110.
            Assert.Contains("p heals 31: health 81/110", first);
            Assert.Contains("sound sfx_rob_apple_crunch at p", first);
            Assert.Contains("sound sfx_rob_chorus_blink at p", first);
            // Multiline $ anchors " at m" to line ends, so any sound at m or heal of m fails the
            // test.
            Assert.DoesNotMatch(new Regex(@" at m$|m heals", RegexOptions.Multiline), first);

            var objects = Printed(output, "objects");
            // The warp puts p between 12 and 24 units from its start at the origin, at height
            // 0.20, with a warp effect at each end.
            var at = Regex.Match(objects, @"  p at \((\S+), (\S+), (\S+)\)");
            float x = float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture), z = float.Parse(at.Groups[3].Value, CultureInfo.InvariantCulture);
            Assert.InRange(MathF.Sqrt(x * x + z * z), 12f, 24f);
            Assert.Equal("0.20", at.Groups[2].Value);
            Assert.Contains("RobChorusWarpEffect(Clone) at (0.00, 1.00, 0.00)", objects);
            Assert.Contains($"RobChorusWarpEffect(Clone) at ({at.Groups[1].Value}, 1.00, {at.Groups[3].Value})", objects);
            // m stays where it was spawned.
            Assert.Contains("m at (30.00, 0.00, 30.00)", objects);

            // The next warp comes 20 s after the first: none within 19.8 s, one in the next 0.2 s.
            Assert.DoesNotContain("sfx_rob_chorus_blink", Printed(output, "step 19.8"));
            Assert.Contains("sound sfx_rob_chorus_blink at p", Printed(output, "step 0.2"));
            // Removing both fruits takes the behaviour away, so the following 20 s pass with no
            // warp.
            Assert.Matches(new Regex(@"behaviours: *$", RegexOptions.Multiline), Printed(output, "show p"));
            Assert.DoesNotContain("sfx_rob_chorus_blink", Printed(output, "step 20"));

            // With the Perfect Apple switched off, its sound setting is never bound: the crunch plays as by default.
            var dir = HostConsole.NewConfigDir();
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[Item: PerfectApple]\nEnabled = false\n");
            // p hurts itself to 50 before taking one fruit; 25.5 is 20 + 5% of 110, and the two
            // warp effects are the ends of one warp.
            output = HostConsole.Run(dir, Lines("spawn p Commando Player", "damage p p 60", "give p ChorusFruit", "step 0.1", "objects"));
            var alone = Printed(output, "step 0.1");
            Assert.Contains("sound sfx_rob_apple_crunch at p", alone);
            Assert.Contains("p heals 25.5: health 75.5/110", alone);
            Assert.Equal(2, Regex.Matches(Printed(output, "objects"), "RobChorusWarpEffect").Count);
        }
    }
}
