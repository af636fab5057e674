// The host console: the stand-in game's start. It loads the plug-in through the mod loader
// stand-in, builds the game's content, reaches the main menu, prints what the plug-in registered,
// then reads commands, one a line, and prints what happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Game
{
    public static class Program
    {
        static readonly Dictionary<string, string> bodyAddresses = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Commando"] = "RoR2/Base/Commando/CommandoBody.prefab",
            ["Beetle"] = "RoR2/Base/Beetle/BeetleBody.prefab",
            ["AncientWisp"] = "RoR2/Junk/AncientWisp/AncientWispBody.prefab",
        };
        static readonly Dictionary<string, CharacterBody> bodies = new(StringComparer.OrdinalIgnoreCase);
        static BaseUnityPlugin plugin;

        public static int Main(string[] args)
        {
            string config = Path.Combine(Environment.CurrentDirectory, "config");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else if (args[i] == "--with" && i + 1 < args.Length) Chainloader.AddInstalled(args[++i]);
                else { Console.Error.WriteLine($"unknown option {args[i]}; usage: [--config DIR] [--with PLUGIN_GUID]..."); return 2; }
            }
            Paths.ConfigPath = config;
            Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit" || line == "exit") break;
                Console.WriteLine("> " + line);
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException)
                {
                    Console.WriteLine($"error: {e.Message} (type 'help' for the commands)");
                }
                World.Flush();
            }
            return 0;
        }

        /// <summary>What the game does from start to the main menu.</summary>
        static void Boot()
        {
            // In the game, SceneInfo and DirectorCore sit in each stage's scene; here one object
            // made at boot carries them, with GlobalEventManager, for the whole session.
            new GameObject("GameManagers", typeof(GlobalEventManager), typeof(DirectorCore), typeof(SceneInfo));
            SceneInfo.instance.groundNodes = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
            // The ground node graph is a flat grid instead of one baked for a stage: x and z each
            // run from -40 to 40 in steps of 4, which is 21 values each, so the grid has 441
            // points at height 0.
            for (int x = -40; x <= 40; x += 4)
                for (int z = -40; z <= 40; z += 4) SceneInfo.instance.groundNodes.positions.Add(new Vector3(x, 0, z));

            // BepInEx finds plug-ins by scanning its plugins folder; here they come from the
            // SolreFen assembly named directly, and Single throws unless exactly one plug-in is
            // returned.
            plugin = Chainloader.LoadPlugins(Assembly.Load("SolreFen")).Single();

            var gamePack = new ContentPack { identifier = "RoR2" };
            // The game builds its own content from its content providers; here it is gathered by
            // address. A key ending in .prefab that contains Body, such as the Commando body's,
            // joins only if the prefab has a CharacterBody and is not tried as anything else;
            // other keys join by the type of asset the table returns.
            foreach (var key in Addressables.Table.Keys)
            {
                if (key.EndsWith(".prefab") && key.Contains("Body")) { var a = Addressables.Table.Load(key) as GameObject; if (a && a.GetComponent<CharacterBody>()) gamePack.bodyPrefabs.Add(new[] { a }); }
                else if (key.EndsWith(".prefab") && key.Contains("Master")) { var a = Addressables.Table.Load(key) as GameObject; if (a && a.GetComponent<CharacterMaster>()) gamePack.masterPrefabs.Add(new[] { a }); }
                else if (Addressables.Table.Load(key) is ItemDef item) gamePack.itemDefs.Add(new[] { item });
                else if (Addressables.Table.Load(key) is EquipmentDef equipment) gamePack.equipmentDefs.Add(new[] { equipment });
                else if (Addressables.Table.Load(key) is BuffDef buff) gamePack.buffDefs.Add(new[] { buff });
            }
            ContentManager.LoadContent(gamePack);
            new GameObject("MainMenu").AddComponent<RoR2.UI.MainMenu.MainMenuController>();
            World.Flush();

            Console.WriteLine($"Loaded {plugin.Info.Metadata.Name} {plugin.Info.Metadata.Version} ({plugin.Info.Metadata.GUID})");
            PrintItems();
            Console.WriteLine($"recipes: {PluginPack().craftableDefs.Length}");
            Console.WriteLine("ready: type 'help' for the commands");
        }

        static ContentPack PluginPack() => ContentManager.allLoadedContentPacks.First(p => p.identifier == plugin.Info.Metadata.GUID).src;

        static void PrintItems()
        {
            Console.WriteLine($"items: {ItemAPI.items.Count}");
            foreach (var item in ItemAPI.items.Select(i => i.ItemDef))
                Console.WriteLine($"  {Language.GetString(item.nameToken)} [{item.name}] tier {item.tier}" + (item.tags.Length > 0 ? " tags " + string.Join(",", item.tags) : ""));
        }

        /// <summary>The language text of a token, else the given name.</summary>
        static string Name(string token, string name) => Language.english.ContainsKey(token ?? "") ? Language.GetString(token) : name;

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>A body spawned under that name, else a live body the game named so (an ally it summoned).</summary>
        static CharacterBody Body(string name) =>
            bodies.TryGetValue(name, out var b) && b ? b
            : UnityEngine.Object.FindObjectsOfType<CharacterBody>().FirstOrDefault(x => x.GetDisplayName().Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"no body named {name}");

        static ItemDef Item(string name) =>
            ItemCatalog.allItemDefs.FirstOrDefault(d => d.name.Equals(name, StringComparison.OrdinalIgnoreCase) || Language.GetString(d.nameToken).Replace(" ", "").Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"no item named {name}");

        static void Run(string[] a)
        {
            switch (a[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "items":
                    PrintItems();
                    break;
                case "spawn":
                    {
                        // spawn NAME TYPE TEAM [x y z]
                        if (!bodyAddresses.TryGetValue(a[2], out var address)) throw new KeyNotFoundException($"no body type {a[2]} (types: {string.Join(", ", bodyAddresses.Keys)})");
                        var team = Enum.Parse<TeamIndex>(a[3], true);
                        var pos = a.Length >= 7 ? new Vector3(F(a[4]), F(a[5]), F(a[6])) : Vector3.zero;
                        var masterObject = new GameObject(a[1] + "Master");
                        masterObject.AddComponent<Inventory>();
                        var master = masterObject.AddComponent<CharacterMaster>();
                        // In the game a player's master comes with the run's users; here any body
                        // spawned on the Player team gets a controller, and its master is not
                        // destroyed when the body dies.
                        if (team == TeamIndex.Player) { masterObject.AddComponent<PlayerCharacterMasterController>(); master.destroyOnBodyDeath = false; }
                        master.teamIndex = team;
                        master.bodyPrefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
                        var body = master.SpawnBody(pos, Quaternion.identity);
                        body.name = a[1];
                        bodies[a[1]] = body;
                        Console.WriteLine($"spawned {a[1]} ({a[2]}, {team}) at {pos}");
                        break;
                    }
                case "move":
                    Body(a[1]).transform.position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                    break;
                case "give":
                    Body(a[1]).inventory.GiveItemPermanent(Item(a[2]), a.Length > 3 ? int.Parse(a[3]) : 1);
                    break;
                case "remove":
                    Body(a[1]).inventory.RemoveItemPermanent(Item(a[2]), a.Length > 3 ? int.Parse(a[3]) : 1);
                    break;
                case "damage":
                    {
                        // damage FROM TO AMOUNT [crit] [proc] [type,type] [source]
                        var from = Body(a[1]); var to = Body(a[2]);
                        var type = a.Length > 6 && a[6] != "-" ? a[6].Split(',').Aggregate(DamageType.Generic, (t, s) => t | Enum.Parse<DamageType>(s, true)) : DamageType.Generic;
                        var source = a.Length > 7 ? Enum.Parse<DamageSource>(a[7], true) : DamageSource.NoneSpecified;
                        to.healthComponent.TakeDamage(new DamageInfo
                        {
                            attacker = from.gameObject, inflictor = from.gameObject, damage = F(a[3]), crit = a.Length > 4 && bool.Parse(a[4]),
                            procCoefficient = a.Length > 5 ? F(a[5]) : 1f, damageType = new DamageTypeCombo(type, source), position = to.corePosition
                        });
                        break;
                    }
                case "kill":
                    {
                        var victim = Body(a[1]);
                        victim.healthComponent.TakeDamage(new DamageInfo { attacker = a.Length > 2 ? Body(a[2]).gameObject : null, damage = victim.healthComponent.combinedHealth * 1000f, damageType = DamageType.BypassArmor, position = victim.corePosition, procCoefficient = 1f });
                        break;
                    }
                case "heal":
                    Body(a[1]).healthComponent.Heal(F(a[2]), default, !(a.Length > 3 && a[3] == "regen"));
                    break;
                case "step":
                    World.Step(F(a[1]));
                    break;
                case "stage":
                    {
                        foreach (var old in UnityEngine.Object.FindObjectsOfType<SceneDirector>()) UnityEngine.Object.Destroy(old.gameObject);
                        new GameObject("SceneDirector").AddComponent<SceneDirector>();
                        World.FixedStep();
                        Console.WriteLine("stage started");
                        break;
                    }
                case "primary":
                    Body(a[1]).skillLocator.primary.ExecuteIfReady();
                    break;
                case "fly":
                    Body(a[1]).characterMotor.isGrounded = false;
                    Body(a[1]).characterMotor.isFlying = true;
                    break;
                case "land":
                    Body(a[1]).characterMotor.isFlying = false;
                    Body(a[1]).characterMotor.isGrounded = true;
                    break;
                case "footstep":
                    // The game calls Footstep from the model's animation events; here it is called
                    // directly, always for the child named FootL and with a null second argument.
                    Body(a[1]).modelLocator.modelTransform.GetComponent<FootstepHandler>().Footstep("FootL", null);
                    break;
                case "charge":
                    {
                        // In the game the teleporter is a stage interactable; here, when none
                        // exists, a bare one is made, and its charge is set straight from the
                        // percent, so 50 gives a fraction of 0.5.
                        var tp = TeleporterInteraction.instance ? TeleporterInteraction.instance : new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
                        tp.chargeFraction = F(a[1]) / 100f;
                        Console.WriteLine($"teleporter charge {tp.chargePercent:0.##}%");
                        break;
                    }
                case "dotzone":
                    {
                        var owner = Body(a[1]);
                        RoR2.Projectile.ProjectileManager.instance.FireProjectile(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleQueenAcid.prefab").WaitForCompletion(),
                            Body(a[2]).transform.position, Quaternion.identity, owner.gameObject, owner.damage, 0f, false);
                        break;
                    }
                case "roll":
                    {
                        // roll TERMINALNAME TIER N
                        var terminal = new GameObject(a[1]).AddComponent<ShopTerminalBehavior>();
                        terminal.itemTier = Enum.Parse<ItemTier>(a[2], true);
                        var counts = new SortedDictionary<string, int>();
                        for (int i = 0, n = int.Parse(a[3]); i < n; i++)
                        {
                            terminal.GenerateNewPickupServer(false);
                            var def = PickupCatalog.GetPickupDef(terminal.pickupIndex);
                            string key = def == null ? "nothing" : Name(def.nameToken, ItemCatalog.GetItemDef(def.itemIndex)?.name);
                            counts[key] = counts.GetValueOrDefault(key) + 1;
                        }
                        UnityEngine.Object.Destroy(terminal.gameObject);
                        Console.WriteLine($"{a[1]} offered: " + string.Join(", ", counts.Select(kv => $"{kv.Key} x{kv.Value}")));
                        break;
                    }
                case "recipes":
                    foreach (var r in PluginPack().craftableDefs)
                        Console.WriteLine($"  {r.name}: {string.Join(" + ", r.recipes[0].ingredients.Select(i => i.pickup.name))} -> {r.pickup.name} x{r.recipes[0].amountToDrop}");
                    Console.WriteLine($"recipes: {PluginPack().craftableDefs.Length}");
                    break;
                case "options":
                    if (!Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) { Console.WriteLine("the options plug-in is not installed"); break; }
                    Console.WriteLine($"options: {RiskOfOptions.ModSettingsManager.options.Count}, icon {RiskOfOptions.ModSettingsManager.icon?.name}, description \"{RiskOfOptions.ModSettingsManager.description}\"");
                    foreach (var o in RiskOfOptions.ModSettingsManager.options) Console.WriteLine("  " + o);
                    break;
                case "expansion":
                    plugin.GetType().GetMethod("GenerateExpansionDef").Invoke(plugin, null);
                    foreach (var e in ContentAddition.Expansions()) Console.WriteLine($"expansion {Language.GetString(e.nameToken)}: {Language.GetString(e.descriptionToken)}");
                    break;
                case "seed":
                    UnityEngine.Random.InitState(int.Parse(a[1]));
                    RoR2Application.rng = new Xoroshiro128Plus(ulong.Parse(a[1]));
                    break;
                case "show":
                    Show(Body(a[1]));
                    break;
                case "objects":
                    foreach (var g in World.Roots)
                    {
                        Console.WriteLine($"  {g.name} at {g.transform.position}{(g.activeSelf ? "" : " (inactive)")}");
                        foreach (var t in g.GetComponentsInChildren<Transform>(true).Skip(1).Where(t => t.name.EndsWith("(Clone)")))
                            Console.WriteLine($"    {t.name} in {g.name} at {t.position}");
                    }
                    break;
                default:
                    throw new ArgumentException($"unknown command {a[0]}");
            }
        }

        static void Show(CharacterBody b)
        {
            var hc = b.healthComponent;
            Console.WriteLine($"{b.name}: health {hc.health:0.##}/{hc.fullHealth:0.##}, armor {b.armor:0.##}, regen {b.regen:0.##}, damage {b.damage:0.##}, level {b.level}, team {b.teamComponent.teamIndex}, at {b.transform.position}{(b.characterMotor && !b.characterMotor.isGrounded ? ", airborne" : "")}");
            var esm = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
            if (esm) Console.WriteLine($"  state {esm.state}");
            Console.WriteLine("  buffs: " + string.Join(", ", b.ActiveBuffs().Select(x => $"{BuffCatalog.GetBuffDef(x).name} x{b.GetBuffCount(x)}")));
            // Counts as the game reads them, through the inventory's hookable GetItemCount.
            Console.WriteLine("  items: " + (b.inventory ? string.Join(", ", ItemCatalog.allItemDefs.Select(d => (d, count: b.inventory.GetItemCount(d))).Where(x => x.count > 0).Select(x => $"{Language.GetString(x.d.nameToken)} x{x.count}")) : ""));
            Console.WriteLine("  behaviours: " + string.Join(", ", b.GetComponents<MonoBehaviour>().Where(m => m.GetType().Namespace?.StartsWith("SolreFen") == true).Select(m => m.GetType().Name)));
            var model = b.modelLocator ? b.modelLocator.modelTransform : null;
            if (!model) return;
            var displays = model.GetComponentsInChildren<ItemDisplay>(true).Select(d => d.name + string.Concat(d.transform.Cast<Transform>().Select(c => $" [{c.name} {(c.gameObject.activeSelf ? "shown" : "hidden")}]")));
            Console.WriteLine($"  model {model.name}, scale {model.localScale}, displays: {string.Join(", ", displays)}");
        }

        const string Help = @"commands:
  spawn NAME Commando|Beetle|AncientWisp TEAM [X Y Z]   a body on a team (Player bodies are player-controlled)
  move NAME X Y Z                          put a body somewhere
  give NAME ITEM [COUNT] / remove NAME ITEM [COUNT]
  damage FROM TO AMOUNT [CRIT] [PROC] [TYPE,TYPE|-] [SOURCE]   e.g. damage p e 100 false 1 - Primary
  kill NAME [BY]                           a lethal hit
  heal NAME AMOUNT [regen]
  step SECONDS                             run the world
  stage                                    start a stage
  primary NAME                             activate the primary skill
  fly NAME / land NAME / footstep NAME     take off and fly / land on the ground / a footstep
  charge PERCENT                           the teleporter's charge
  dotzone OWNER TARGET                     a damage-over-time zone owned by OWNER at TARGET
  roll TERMINALNAME TIER N                 roll a shop terminal (a Duplicator when its name says so)
  recipes / options / expansion / items
  seed N                                   the random seed
  show NAME / objects                      a body (a summoned ally by its name, e.g. Chip) / the objects in the world (copies placed inside one under it)
  quit";
    }
}
