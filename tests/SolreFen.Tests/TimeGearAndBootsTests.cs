/*
 * Runs console scripts that exercise the Time Gear and the Heavy Boot and asserts on the printed
 * transcript, sometimes after writing a config file to switch options. Time Gear scripts drop the
 * player's health or set charge, step time through the freeze, stun and drain, then advance a
 * stage. Boot scripts fly and land the player, compare stun radius for one and two boots, and feed
 * damage-over-time zones to check healing and zone removal. Printed is called with an extra number
 * where a command text occurs more than once in a script.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SolreFen.Tests.HostConsole;

namespace SolreFen.Tests
{
    public class TimeGearAndBootsTests
    {
        [Fact]
        public void TimeGearFreezesNearEnemiesAtLowHealthThenStunsDrainsAndIsRestoredNextStage()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(), string.Join("\n",
                "spawn p Commando Player", "spawn e Beetle Monster 0 0 10", "spawn f Beetle Monster 0 0 90", "give p TimeGear",
                "damage e p 100", "step 0.1", "move e 5 0 5", "damage e p 5", "step 3", "show e", "show f", "show p",
                "step 9.8", "step 0.2", "step 0.5", "show p", "stage", "show p"));

            // Taking 100 damage leaves p low, so the first step fires the gear; e at 10 m freezes
            // and f at 90 m does not.
            var activation = Printed(output, "step 0.1");
            Assert.Contains("sound sfx_rob_timegear_activate at p", activation);
            Assert.Contains("e: Body state TimeGearFrozenState", activation);
            Assert.Contains("text Text: 9", activation);
            Assert.Contains("p: damage rejected (invincible)", Printed(output, "damage e p 5"));
            Assert.Contains("sound sfx_rob_timegear_tick", Printed(output, "step 3"));
            Assert.Contains("state TimeGearFrozenState", Printed(output, "show e"));
            // e was moved to (5, 0, 5) while frozen, yet it still reports its old position.
            Assert.Contains("at (0.00, 0.00, 10.00)", Printed(output, "show e"));
            Assert.Contains("state GenericCharacterMain", Printed(output, "show f"));
            Assert.DoesNotContain("f: Body state TimeGearFrozenState", output);
            Assert.DoesNotContain("bdHiddenInvincibility", Printed(output, "show p"));

            // Health stays low the whole time; the cooldown lets the gear fire once. BGM is off by default.
            Assert.Single(Regex.Matches(output, "sfx_rob_timegear_activate"));
            Assert.DoesNotContain("bgm_timegear", output);

            // By now 12.9 s have passed since activation: the countdown reads 2 and the gear is
            // drained, but the stun starts only in the next 0.2 s step.
            var countdownEnd = Printed(output, "step 9.8");
            Assert.Contains("text Text: 2", countdownEnd);
            Assert.Contains("notification to pMaster: Time Gear -> Time Gear (Drained)", countdownEnd);
            Assert.DoesNotContain("StunState", countdownEnd);
            Assert.Contains("e: Body state StunState", Printed(output, "step 0.2"));
            Assert.Contains("e: Body state GenericCharacterMain", Printed(output, "step 0.5"));
            Assert.Contains("items: Time Gear (Drained) x1", Printed(output, "show p", 2));

            // Advancing a stage turns the drained gear back into a working one.
            Assert.Contains("notification to pMaster: Time Gear (Drained) -> Time Gear", Printed(output, "stage"));
            Assert.Contains("items: Time Gear x1", Printed(output, "show p", 3));
        }

        [Fact]
        public void TimeGearFiresAtTwoPercentChargeFreezesEighteenSecondsForTwoGearsAndPlaysItsTrack()
        {
            var dir = HostConsole.NewConfigDir();
            // The section and key written here turn the track on for this test only.
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[Item: TimeGear]\nBGM = true\n");
            var output = HostConsole.Run(dir, string.Join("\n",
                "spawn p Commando Player", "spawn e Beetle Monster 0 0 10", "give p TimeGear 2",
                "charge 2", "step 0.1", "charge 50", "step 17.8", "step 0.2"));

            var activation = Printed(output, "step 0.1");
            Assert.Contains("sound sfx_rob_timegear_activate at p", activation);
            Assert.Contains("e: Body state TimeGearFrozenState", activation);
            Assert.Contains("sound bgm_timegear at TimeGearActivation(Clone)", activation);
            Assert.Contains("music overridden by muNone", activation);

            // With two gears, 0.1 + 17.8 = 17.9 s pass before the music ends, and the stun follows
            // in the next 0.2 s, near 18 s.
            var effect = Printed(output, "step 17.8");
            Assert.Matches(@"sound \d+ stops", effect);
            Assert.Contains("music override ends", effect);
            Assert.DoesNotContain("StunState", effect);
            Assert.Contains("e: Body state StunState", Printed(output, "step 0.2"));
        }

        [Fact]
        public void BootsStunOnLandingNegateFallDamageDestroyDotZonesAndStep()
        {
            var output = HostConsole.Run(HostConsole.NewConfigDir(), string.Join("\n",
                "seed 2", "spawn p Commando Player", "spawn e Beetle Monster 0 0 15", "spawn f Beetle Monster 0 0 20", "give p HeavyBoot 2",
                "fly p", "step 0.1", "footstep p", "land p", "step 0.2", "footstep p",
                "damage e p 30 false 1 FallDamage", "give p DragonGem", "damage e p 50", "move e 0 0 3", "step 1.2",
                "dotzone e p", "step 0.1", "objects"));

            // The first footstep happens while flying, so no boot sound plays; the one after
            // landing plays it.
            Assert.DoesNotContain("heavyboot", Printed(output, "footstep p"));
            var landing = Printed(output, "step 0.2");
            Assert.Contains("sound sfx_rob_heavyboot_land at p", landing);
            Assert.Contains("effect RobHeavyBootGroundImpact", landing);
            // With two boots, e at 15 m is stunned for no damage on landing, while f at 20 m is
            // outside the radius.
            Assert.Contains("e takes 0 damage: health 80/80", landing);
            Assert.Contains("e is stunned for 1 s", landing);
            Assert.DoesNotContain("f is stunned", landing);
            Assert.Contains("sound sfx_rob_heavyboot_step", Printed(output, "footstep p", 2));
            // Boots reject damage marked as fall damage.
            Assert.Contains("p: damage rejected", Printed(output, "damage e p 30 false 1 FallDamage"));

            var zone = Printed(output, "step 0.1", 2);
            Assert.DoesNotContain("p takes", zone);
            Assert.Contains("e is stunned for 1 s", zone);
            // The zone damages no one, stuns e, and heals p twice, once per boot, before being
            // removed from the object list.
            Assert.Equal(2, Regex.Matches(zone, @"p heals 11\.1:").Count);
            Assert.DoesNotContain("BeetleQueenAcid", Printed(output, "objects"));
        }

        [Fact]
        public void OneBootStunsWithinTwelveMetresRunsOnKillOnceAndIsSilentWithSoundOff()
        {
            var dir = HostConsole.NewConfigDir();
            // Turns boot sound effects off, so no sfx_rob_heavyboot sound may appear anywhere in
            // the output.
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[Item: HeavyBoot]\nEnable SFX = false\n");
            var output = HostConsole.Run(dir, string.Join("\n",
                "seed 2", "spawn p Commando Player", "spawn e Beetle Monster 0 0 11", "spawn f Beetle Monster 0 0 13", "give p HeavyBoot",
                "fly p", "step 0.1", "land p", "step 0.2", "footstep p",
                "give p DragonGem", "damage e p 50", "dotzone e p", "step 0.1"));

            var landing = Printed(output, "step 0.2");
            Assert.Contains("e is stunned for 1 s", landing);
            // With one boot, e at 11 m is stunned but f at 13 m is not.
            Assert.DoesNotContain("f is stunned", landing);
            // One boot heals p only once from the zone.
            Assert.Single(Regex.Matches(Printed(output, "step 0.1", 2), @"p heals 11\.1:"));
            Assert.DoesNotContain("sfx_rob_heavyboot", output);
        }
    }
}
