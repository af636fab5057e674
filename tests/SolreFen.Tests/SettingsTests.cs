/*
 * Checks settings and registered content by running the host twice and sharing each output across
 * tests: Default with an empty config folder and the options plug-in reported, Changed with a
 * written config file and no such plug-in. Both are Lazy, so each run starts on first read and is
 * not repeated however many tests use it. Most assertions set the two outputs side by side, one
 * showing an item, tag, recipe or menu entry and the other lacking it.
 */
using System;
using System.IO;
using Xunit;

namespace SolreFen.Tests
{
    /// <summary>The plug-in's settings and content (item on/off, blacklists, options menu,
    /// recipes, void pairings, expansion, Freeze Tome's tier), each seen in the console.</summary>
    public class SettingsTests
    {
        // Default settings, with the options plug-in installed.
        static readonly Lazy<string> Default = new(() => HostConsole.Run(HostConsole.NewConfigDir(),
            "seed 3\nroll Duplicator Tier1 300\noptions\nrecipes\nexpansion\nspawn p Commando Player\ngive p Trident 2\ngive p Bident\ngive p PerfectApple 2\ngive p ChorusFruit\nshow p",
            "--with", "com.rune580.riskofoptions"));

        /// <summary>
        /// Set only inside Changed's factory, so it stays null until Changed.Value has been read.
        /// </summary>
        static string ChangedConfigDir;
        // Golden Apple off, Green Herb blacklisted from AI and printers, Steak blacklisted from AI, Freeze Tome red.
        static readonly Lazy<string> Changed = new(() =>
        {
            ChangedConfigDir = HostConsole.NewConfigDir();
            File.WriteAllText(Path.Combine(ChangedConfigDir, "com.rob.SolreFen.cfg"),
                "[Item: GoldenApple]\nEnabled = false\n[Item: GreenHerb]\nBlacklist Item from AI Use? = true\nBlacklist Item from Printers? = true\n[Item: FreshMeat]\nBlacklist Item from AI Use? = true\n[Item: FreezeTome]\nRed Tier = true\n");
            // The shop roll gives a second source to compare printer blacklisting against.
            return HostConsole.Run(ChangedConfigDir, "seed 3\nroll Duplicator Tier1 300\nroll MultiShopTerminal Tier1 300\nrecipes\noptions");
        });

        [Fact]
        public void DisabledItemIsNotRegisteredAndItsRecipesAreLeftOut()
        {
            // Reading Changed.Value first fills ChangedConfigDir before the file check below.
            Assert.Contains("items: 22", Changed.Value);
            Assert.DoesNotContain("Golden Apple [GoldenApple]", Changed.Value);
            // Both recipes involving the Golden Apple drop out with it; Default shows one of them
            // in full.
            Assert.DoesNotContain("cdPerfectAppleToTitanGoldDuringTP", Changed.Value);
            Assert.DoesNotContain("cdDragonGemToGoldenApple", Changed.Value);
            Assert.Contains("cdPerfectAppleToTitanGoldDuringTP: PerfectApple + TitanGoldDuringTP -> GoldenApple x1", Default.Value);
            Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(ChangedConfigDir, "com.rob.SolreFen.cfg")));
        }

        [Fact]
        public void AIBlacklistTagsTheItemDef()
        {
            // The blacklist shows as a tag on the item line; without it the line has no tags.
            Assert.Contains("  Green Herb [GreenHerb] tier Tier1 tags AIBlacklist\n", Changed.Value);
            Assert.Contains("  Green Herb [GreenHerb] tier Tier1\n", Default.Value);
            // An item with tags of its own keeps them beside the blacklist.
            Assert.Contains("  Well-Done Steak [FreshMeat] tier Tier2 tags Damage,AIBlacklist\n", Changed.Value);
            Assert.Contains("  Well-Done Steak [FreshMeat] tier Tier2 tags Damage\n", Default.Value);
        }

        [Fact]
        public void DuplicatorsNeverOfferPrinterBlacklistedItems()
        {
            // Each roll prints one offered line; Array.Find returns the first, or null if none.
            string[] lines = Changed.Value.Split('\n');
            string duplicator = Array.Find(lines, l => l.StartsWith("Duplicator offered:"));
            string shop = Array.Find(lines, l => l.StartsWith("MultiShopTerminal offered:"));
            Assert.DoesNotContain("Green Herb", duplicator);
            Assert.Contains("Red Herb", duplicator);
            // The shop still offers Green Herb, so the printer blacklist holds back only the
            // duplicator here.
            Assert.Contains("Green Herb", shop);
            Assert.Contains("Green Herb", Array.Find(Default.Value.Split('\n'), l => l.StartsWith("Duplicator offered:")));
        }

        [Fact]
        public void OptionsMenuGetsEveryEntryOnlyWhenItsPluginIsInstalled()
        {
            // With the plug-in the menu has 85 entries; Enabled checkboxes note the restart, and
            // string settings become text fields.
            Assert.Contains("options: 85, icon texChipIcon, description \"sup.\"", Default.Value);
            Assert.Contains("  checkbox: [Item: GreenHerb] Enabled (restart required)\n", Default.Value);
            Assert.Contains("  checkbox: [Item: GreenHerb] Blacklist Item from Printers?\n", Default.Value);
            Assert.Contains("  text: [Item: Trident] Impact Sound String\n", Default.Value);
            Assert.Contains("the options plug-in is not installed", Changed.Value);
        }

        [Fact]
        public void RecipesFromAwakeAndItemsAreInThePack()
        {
            // Recipes joining only base items, such as IncreaseHealing + DeathMark, are listed
            // too, 91 in all.
            Assert.Contains("  cdGreenHerbToArmorPlate: GreenHerb + ArmorPlate -> FirstAidSpray x1\n", Default.Value);
            Assert.Contains("  cdFreshMeatToExplorersScarf: FreshMeat + ExplorersScarf -> ExplorersScarf x2\n", Default.Value);
            Assert.Contains("  cdIncreaseHealingToDeathMark: IncreaseHealing + DeathMark -> NovaOnHeal x1\n", Default.Value);
            Assert.Contains("recipes: 91", Default.Value);
        }

        [Fact]
        public void VoidItemsTakeTheItemsTheyCorrupt()
        {
            // Default gives two Tridents and one Bident, shown as three Bidents; two Perfect
            // Apples and one Chorus Fruit likewise end as three Chorus Fruits.
            Assert.Contains("Trident of Retribution -> Accursed Bident (ContagiousVoid)", Default.Value);
            Assert.Contains("  items: Accursed Bident x3, Chorus Fruit x3\n", Default.Value);
        }

        [Fact]
        public void ExpansionIsRegisteredWithItsTexts()
        {
            Assert.Contains("expansion SolreFen: A whole world of weird items, equipment, elites, and interactables await you.", Default.Value);
        }

        [Fact]
        public void FreezeTomeRecipeOnlyAtRedTier()
        {
            // Red Tier moves Freeze Tome from Tier2 to Tier3 and only then adds the Dragon Gem
            // recipe.
            Assert.Contains("  Freeze Tome [FreezeTome] tier Tier3\n", Changed.Value);
            Assert.Contains("  cdDragonGemToFreezeTome: DragonGem + FreezeTome -> ", Changed.Value);
            Assert.Contains("  Freeze Tome [FreezeTome] tier Tier2\n", Default.Value);
            Assert.DoesNotContain("cdDragonGemToFreezeTome", Default.Value);
        }
    }
}
