/*
 * Checks the items that fire projectiles or blasts on hit or kill: Pie, Arcfire, AtG Mk. 2, TNT
 * and Legendary Spark. Most tests spawn p and a Commando enemy 3 units ahead with a fixed seed,
 * land many hits through Hits, then step time so projectiles fly and explode. Count tallies whole
 * printed lines through multiline anchors, and After cuts the output from a command onward.
 * Several tests compare one projectile's count with the count of all projectiles, showing that no
 * other kind was fired.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SolreFen.Tests
{
    public class ProjectileTests
    {
        /// <summary>
        /// The fixed seed makes the chance rolls repeat from run to run.
        /// </summary>
        const string Start = "spawn p Commando Player\nspawn e Commando Monster 0 0 3\nseed 1\n";

        /// <summary>N hits from p on e, each healed away so that e lives through them.</summary>
        static string Hits(int n, string hit) => string.Concat(Enumerable.Repeat($"damage p e {hit}\nheal e 1000\n", n));

        /// <summary>
        /// Multiline lets ^ and $ anchor at every printed line.
        /// </summary>
        static int Count(string output, string pattern) => Regex.Matches(output, pattern, RegexOptions.Multiline).Count;

        /// <summary>
        /// Output from the first time the command was given to the end; Substring throws if it was
        /// never given.
        /// </summary>
        static string After(string output, string command) => output.Substring(output.IndexOf("> " + command, StringComparison.Ordinal));

        [Fact]
        public void PieIsThrownOnAboutOneHitInTenAndExplodesOnTheEnemy()
        {
            // Forty hits of 100 with two pies; the pie count must land between 1 and 12, and every
            // pie deals 600.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p AwesomePie 2\n" + Hits(40, "100") + "step 1");

            int pies = Count(output, @"^projectile RobPieProjectile fired by p at \(0\.00, 1\.00, 0\.00\): damage 600$");
            Assert.InRange(pies, 1, 12);
            Assert.Equal(pies, Count(output, "^projectile "));
            var flight = After(output, "step 1");
            // The pie leaves from p's position and bursts just short of e's z of 3.
            Assert.Matches(@"RobPieProjectile\(Clone\) explodes at \(0\.00, 1\.00, 2\.\d\d\) \(radius 5\)", flight);
            Assert.Matches(@"e takes [1-9][\d.]* damage", flight);
        }

        [Fact]
        public void ArcfireFiresAPillarAtTheHitPointThatDamagesTheEnemy()
        {
            // On hits of 10 with three stacks the pillar spawns at e's position with damage 100,
            // and e takes 25 from it once time steps.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p Arcfire 3\n" + Hits(40, "10") + "step 1");

            Assert.Contains("projectile RobArcfireProjectile fired by p at (0.00, 1.00, 3.00): damage 100\n", output);
            Assert.Contains("e takes 25 damage", After(output, "step 1"));

            // A pillar's own hits do not roll for another pillar.
            output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p Arcfire 3\n" + Hits(200, "10\nstep 0.1"));
            // Each hit string carries a step, so each pillar gets 0.1 s to strike before the next
            // hit; over 20 strikes must land while every projectile is still a damage-100 pillar.
            Assert.True(Count(output, @"^e takes 25 damage") > 20);
            Assert.Equal(Count(output, @"^projectile RobArcfireProjectile .*: damage 100$"), Count(output, "^projectile "));
        }

        [Fact]
        public void AtGMk2FiresThreeMissilesOnlyWhileItCounts()
        {
            // A triggering hit of 100 fires three missiles of 300 in a row, and the item count
            // stays at one afterwards.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p RedATG 1\n" + Hits(40, "100") + "step 1\nshow p");

            const string missile = @"projectile MissileProjectile fired by p at \(0\.00, 1\.00, 0\.00\): damage 300\n";
            // Volleys are found as three consecutive missile lines, and every projectile must
            // belong to one.
            int volleys = Count(output, "^" + missile + missile + missile);
            Assert.True(volleys > 0);
            Assert.Equal(3 * volleys, Count(output, "^projectile "));
            Assert.Contains("e takes 300 damage", After(output, "step 1"));
            Assert.Matches(@"  items: AtG Missile Mk\. 2 x1\n", After(output, "show p"));

            // A missile's own hits do not roll for more missiles.
            output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p RedATG 1\n" + Hits(200, "10\nstep 0.5"));
            // Hits of 10 give missiles of 30, and e takes 30 from them; every projectile line
            // carrying that damage shows all came from p's hits.
            Assert.True(Count(output, @"^e takes 30 damage") > 20);
            Assert.Equal(Count(output, @"^projectile MissileProjectile .*: damage 30$"), Count(output, "^projectile "));
        }

        [Fact]
        public void TntIsDroppedOnEveryHitOrBlastsNearTheEnemyWithTheRework()
        {
            // By default each hit of 10 drops a charge of 48 at e's position, and both go off with
            // radius 8 within the 2 s step.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p BundleOfTNT 2\ndamage p e 10\ndamage p e 10\nstep 2");
            Assert.Equal(2, Count(output, @"^projectile RobTNTProjectile fired by p at \(0\.00, 1\.00, 3\.00\): damage 48$"));
            Assert.Equal(2, Count(output, @"^RobTNTProjectile\(Clone\) explodes at .* \(radius 8\)$"));

            var dir = HostConsole.NewConfigDir();
            // With the rework, no projectile is fired: the blast's damage line follows the hit
            // directly, then the explosion effect.
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[Item: BundleOfTNT]\nHigh Performance Rework = true\n");
            output = HostConsole.Run(dir, Start + "give p BundleOfTNT 2\ndamage p e 10");
            Assert.DoesNotContain("projectile ", output);
            var blast = Regex.Match(output, @"e takes 10 damage: health 100/110\ne takes ([\d.]+) damage.*\neffect OmniExplosionVFXQuick at \((\S+), (\S+), (\S+)\)");
            Assert.True(blast.Success, output);
            Assert.InRange(float.Parse(blast.Groups[1].Value, CultureInfo.InvariantCulture), 0.01f, 48f);
            var at = Enumerable.Range(2, 3).Select(i => float.Parse(blast.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            // The blast centre lies 3 to 8 units from e at (0, 1, 3), with 0.02 of slack for the
            // two-decimal print.
            Assert.InRange(MathF.Sqrt(at[0] * at[0] + (at[1] - 1) * (at[1] - 1) + (at[2] - 3) * (at[2] - 3)), 2.98f, 8.02f);
        }

        [Fact]
        public void SparkCallsFlamesOnKillAndFollowsTheAncientWispPlugins()
        {
            const string kill = "spawn p Commando Player\nspawn w AncientWisp Monster 0 0 3\ngive p WispFlask 2\nkill w p\nstep 5";
            const string flame = @"^projectile RobWispFlaskFlameProjectile fired by p at \(0\.00, 1\.75, 3\.00\): damage 72$";
            var output = HostConsole.Run(HostConsole.NewConfigDir(), kill);
            // With no other plug-ins the kill calls four flames of 72, each exploding with radius
            // 16, and the Spark stays Tier3 with no boss drop.
            Assert.Equal(4, Count(output, flame));
            Assert.Equal(4, Count(output, @"^RobWispFlaskFlameProjectile\(Clone\) explodes at .* \(radius 16\)$"));
            Assert.Contains("Legendary Spark [WispFlask] tier Tier3", output);
            Assert.DoesNotContain("boss drop", output);

            // With the stage-one wisp plug-in reported, the same kill calls three flames.
            output = HostConsole.Run(HostConsole.NewConfigDir(), kill, "--with", "RiskOfBrainrot.StageOneAncientWisp");
            Assert.Equal(3, Count(output, flame));

            // With the other Ancient Wisp plug-in the Spark becomes a Boss-tier item that the wisp
            // drops.
            output = HostConsole.Run(HostConsole.NewConfigDir(), kill, "--with", "com.Moffein.AncientWisp");
            Assert.Contains("Legendary Spark [WispFlask] tier Boss", output);
            Assert.Contains("w drops Legendary Spark (boss drop)", output);

            var dir = HostConsole.NewConfigDir();
            // Switching compat off in the general section keeps the default tier and drop even
            // with that plug-in.
            File.WriteAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"), "[01 - General]\nEnable Ancient Wisp Compat = false\n");
            output = HostConsole.Run(dir, kill, "--with", "com.Moffein.AncientWisp");
            Assert.Contains("Legendary Spark [WispFlask] tier Tier3", output);
            Assert.DoesNotContain("boss drop", output);
        }

        [Fact]
        public void HitsOfNoDamageOrNoProcCoefficientRollNothing()
        {
            // All four items held; 30 zero-damage hits, then 30 hits of 10 with a trailing 0.
            var output = HostConsole.Run(HostConsole.NewConfigDir(), Start + "give p AwesomePie 2\ngive p Arcfire 3\ngive p RedATG 1\ngive p BundleOfTNT 2\n"
                + Hits(30, "0") + Hits(30, "10 false 0") + "step 1");

            // Only the 30 hits of 10 print damage at that size, with no projectile and no blast
            // effect.
            Assert.Equal(30, Count(output, "^e takes 10 damage"));
            Assert.DoesNotContain("projectile ", output);
            Assert.DoesNotContain("OmniExplosionVFXQuick", output);
        }
    }
}
