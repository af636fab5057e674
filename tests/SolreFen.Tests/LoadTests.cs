/*
 * Starts the host with no commands and checks that loading lists all 23 items and writes a config
 * file with one section per item besides the general section. Items holds the expected display
 * names, and each must appear as an indented line with a bracketed internal name and a tier.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SolreFen.Tests
{
    public class LoadTests
    {
        static readonly string[] Items =
        {
            "Accursed Bident", "Arcfire Tome", "AtG Missile Mk. 2", "Bundle of TNT", "Chorus Fruit", "Explorer's Scarf",
            "First Aid Spray", "Freshly-Baked Pie", "Golden Apple", "Green Herb", "Heavy-Duty Boots", "Large Elder Dragon Gem",
            "Legendary Spark", "Mixed Herb", "Perfect Apple", "Red Herb", "Time Gear", "Trident of Retribution", "Well-Done Steak",
            "Freeze Tome", "Golden Apple (Consumed)", "Combined Herb", "Time Gear (Drained)",
        };

        [Fact]
        public void LoadRegistersEveryItemAndBindsItsConfig()
        {
            var dir = HostConsole.NewConfigDir();
            var output = HostConsole.Run(dir, "");

            Assert.Contains("items: 23", output);
            // Keeps the expected list in step with the printed count, so a name dropped from Items
            // cannot pass unnoticed.
            Assert.Equal(23, Items.Length);
            foreach (var name in Items) Assert.Matches(new Regex(@"^  " + Regex.Escape(name) + @" \[\w+\] tier \w+", RegexOptions.Multiline), output);
            Assert.Matches(new Regex(@"^  Green Herb \[GreenHerb\] tier Tier1$", RegexOptions.Multiline), output);

            var config = File.ReadAllText(Path.Combine(dir, "com.rob.SolreFen.cfg"));
            var sections = Regex.Matches(config, @"^\[Item: (\w+)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(23, sections.Count);
            Assert.Contains("[01 - General]", config);
            // Each of the three per-item keys must appear once per section, as a whole line
            // holding its default value.
            foreach (var key in new[] { "Enabled = true", "Blacklist Item from AI Use? = false", "Blacklist Item from Printers? = false" })
                Assert.Equal(23, Regex.Matches(config, "^" + Regex.Escape(key) + "$", RegexOptions.Multiline).Count);
        }
    }
}
