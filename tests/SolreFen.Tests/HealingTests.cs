/*
 * Runs short command scripts through the host console and checks the printed lines for the healing
 * items: the three herbs, First Aid Spray, Dragon Gem and Golden Apple. Every test starts from
 * Spawn or Hurt, adds item grants, hits, heals and time steps, and runs them through Play in a
 * fresh process. Printed then slices out what a single command printed, and Count is used where
 * the number of times a line appears is itself what is checked.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SolreFen.Tests.HostConsole;

namespace SolreFen.Tests
{
    public class HealingTests
    {
        // A player at full health (110) and an enemy beside it; Hurt leaves the player 100 below full.
        const string Spawn = "spawn p Commando Player\nspawn e Beetle Monster 0 0 5\n";
        const string Hurt = Spawn + "damage e p 100\n";

        /// <summary>
        /// A new config directory per run keeps settings from one test out of the next.
        /// </summary>
        static string Play(string commands) => HostConsole.Run(HostConsole.NewConfigDir(), commands);

        /// <summary>
        /// Escaping makes the part match literally, so dots and parentheses in printed lines count
        /// as plain text.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void GreenHerbHealsOnePercentPerStackOfDamageDealt()
        {
            // Four stacks at one percent of the 250 dealt give 10, lifting the player from the 10
            // that Hurt leaves to 20.
            var output = Play(Hurt + "give p GreenHerb 4\ndamage p e 250");
            Assert.Contains("p heals 10: health 20/110", output);
        }

        [Fact]
        public void RedHerbRaisesNonRegenHealsWithASporeEffect()
        {
            // The regen heal of 20 is left as is (10 to 30), while the plain heal of 50 comes out
            // as 58 (30 to 88), and exactly one spore effect sits in p afterwards.
            var output = Play(Hurt + "give p RedHerb 2\nheal p 20 regen\nshow p\nheal p 50\nobjects");
            Assert.Contains("p: health 30/110", Printed(output, "show p"));
            Assert.Contains("p heals 58: health 88/110", output);
            Assert.Equal(1, Count(Printed(output, "objects"), "ProcEffect(Clone) in p at (0.00, 1.00, 0.00)"));
        }

        [Fact]
        public void MixedHerbHealsFromDamageDealtRaisedByItsOwnBoost()
        {
            // Two stacks turn the 100 dealt into a heal of 7.2, taking health from 10 to 17.2.
            var output = Play(Hurt + "give p MixedHerb 2\ndamage p e 100");
            Assert.Contains("p heals 7.2: health 17.2/110", output);
        }

        [Fact]
        public void GreenAndRedHerbCombineIntoAMixedHerbOneSecondLater()
        {
            // The herbs stay apart through the first 0.9 s and merge only in the 0.1 s step that
            // completes the second, though the combine sound already plays when the Red Herb is
            // given.
            var output = Play(Hurt + "give p GreenHerb\ngive p RedHerb\nstep 0.9\nshow p\nstep 0.1\nshow p\nobjects");
            Assert.Contains("sound sfx_rob_herb_combine at p", Printed(output, "give p RedHerb"));
            Assert.Contains("items: Green Herb x1, Red Herb x1\n", Printed(output, "show p"));
            // From the second step on, so the notification and merged item are only accepted after
            // the full second.
            var after = output[output.IndexOf("> step 0.1")..];
            Assert.Contains("notification to pMaster: Combined Herb -> Mixed Herb (Default)", after);
            Assert.Contains("items: Mixed Herb x1\n", after);
            Assert.Contains("  RobMixedHerbProcEffect(Clone) at (0.00, 1.00, 0.00)", Printed(output, "objects"));
        }

        [Fact]
        public void FirstAidSprayGivesArmorThenADelayedHealOncePerCooldown()
        {
            // The hit of 100 starts the spray with armour 200 and a cooldown buff; the armour is
            // gone 0.3 s later, the hit of 5 falls inside the cooldown, and the heal arrives
            // during the 0.8 s step.
            var output = Play(Spawn + "give p FirstAidSpray 2\ndamage e p 100\nshow p\nstep 0.3\nshow p\ndamage e p 5\nstep 0.8\nshow p");
            Assert.Equal(1, Count(output, "message received: SyncPreSprayEffect"));
            Assert.Contains("p: health 10/110, armor 200", output);
            Assert.Contains("buffs: buffRobFirstAidArmor x1, buffRobFirstAidCooldown x1", output);
            Assert.Contains("p: health 10/110, armor 0", output);
            Assert.Contains("p takes 5 damage: health 5/110", output);
            // 10 + 2 x 2% of 110, once: the hit inside the cooldown gives nothing.
            Assert.Equal(1, Count(output, "p heals "));
            var heal = Printed(output, "step 0.8");
            Assert.Contains("p heals 14.4", heal);
            Assert.Contains("message received: SyncSprayEffect", heal);
            Assert.Contains("sound sfx_rob_herb_proc at p", heal);
            Assert.Contains("overlay on mdlCommandoDualies", heal);
        }

        [Fact]
        public void AZeroDamageHitHealsNothing()
        {
            // Zero-damage hits taken and dealt, with a spray and four Green Herbs held, must start
            // nothing; the 1.1 s step is as long as the spray's delayed heal needed above.
            var output = Play(Hurt + "give p FirstAidSpray\ngive p GreenHerb 4\ndamage e p 0\ndamage p e 0\nstep 1.1\nshow p");
            Assert.DoesNotContain("p heals", output);
            Assert.DoesNotContain("SprayEffect", output);
            Assert.Contains("buffs: \n", Printed(output, "show p"));
        }

        [Fact]
        public void DragonGemHealsOnKillAndRerunsTheOnKillHandlersOncePerCooldown()
        {
            // At seed 18 the first two 20% rolls pass.
            var output = Play(Hurt + "spawn f Beetle Monster 0 0 5\nspawn g Beetle Monster 0 0 5\ngive p DragonGem 3\nseed 18\nkill e p\nkill f p\nstep 0.3\nkill g p");
            var first = Printed(output, "kill e p");
            // 10 + 3% of 110, and the handlers three more times.
            Assert.Equal(4, Count(first, "p heals 13.3"));
            Assert.Contains("message received: SyncDragonGemOverlayEffect", first);
            Assert.Contains("effect RobDragonGemProcEffect", first);
            // The second kill, inside the cooldown, still heals once but brings neither the
            // overlay nor the reruns.
            var inCooldown = Printed(output, "kill f p");
            Assert.Equal(1, Count(inCooldown, "p heals 13.3"));
            Assert.DoesNotContain("SyncDragonGemOverlayEffect", inCooldown);
            // After a further 0.3 s the cooldown is over and the third kill shows the overlay
            // again.
            Assert.Contains("SyncDragonGemOverlayEffect", Printed(output, "kill g p"));
        }

        [Fact]
        public void GoldenAppleSavesFromALethalHitOncePerStage()
        {
            // q, a second player at (3, 0, 0), holds no apple and takes 500 only at the end, after
            // the stage change.
            var output = Play(Spawn + "spawn q Commando Player 3 0 0\n" +
                "give p GoldenApple\ndamage e p 500\nshow p\nobjects\nstep 0.9\ndamage e p 500\nstep 0.2\ndamage e p 1\nstep 7\nshow p\nstage\nshow p\ndamage e q 500");
            var save = Printed(output, "damage e p 500");
            Assert.DoesNotContain("p dies", output);
            Assert.Contains("notification to pMaster: Golden Apple -> Golden Apple (Consumed) (Default)", save);
            Assert.Contains("message received: SyncGoldenAppleEffect", save);
            Assert.Contains("sound sfx_rob_golden_apple_proc at p", save);
            var saved = Printed(output, "show p");
            // +500 armour and 1 base + 20 + 2 x level 1 regen.
            Assert.Contains("p: health 1/110, armor 500, regen 23,", saved);
            Assert.Contains("buffs: bdHiddenInvincibility x1, buffRobGoldenAppleArmor x1", saved);
            Assert.Contains("items: Golden Apple (Consumed) x1\n", saved);
            Assert.Contains("RobGoldenAppleProcEffect(Clone)", Printed(output, "objects"));
            // Each Commando ticks its own timed buffs: the invincibility lasts its 1 s with two in the world.
            Assert.Contains("p: damage rejected (invincible)", Printed(output, "damage e p 500", 2));
            // By now 1.1 s have passed: invincibility is over but the 500 armour still cuts the 1
            // point to 0.17.
            Assert.Contains("p takes 0.17 damage", Printed(output, "damage e p 1"));
            // Each match is one show p block, the command, its first line and the indented lines
            // below it; index 1 follows the 7 s step and index 2 the stage change.
            var shows = Regex.Matches(output, @"> show p\n.*\n(?:  .*\n)*").Select(m => m.Value).ToList();
            // By then the armour and extra regen have run out, leaving base regen 1, and the apple
            // stays consumed.
            Assert.Contains(", armor 0, regen 1,", shows[1]);
            Assert.Contains("items: Golden Apple (Consumed) x1\n", shows[1]);
            // The stage change restores the consumed apple.
            Assert.Contains("notification to pMaster: Golden Apple (Consumed) -> Golden Apple (RegeneratingScrapRegen)", Printed(output, "stage"));
            Assert.Contains("items: Golden Apple x1\n", shows[2]);
            Assert.Contains("q dies", Printed(output, "damage e q 500"));
        }
    }
}
