/*
 * Checks what the plugin sets up at start: its load log line, the sound count from the asset
 * bundle, and the default values of its settings. It also checks that prefabs and recipes are
 * registered once and that item names follow the game language. The last test starts a second
 * plugin with the bundle file moved away, and checks that loading stops with an error.
 */
using System.IO;
using Xunit;

namespace VolvaMirror.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithItsSettingsAndBundle()
        {
            // Game.StartLog holds what was logged when the plugin first started, so these checks
            // do not need a fresh world.
            Assert.Contains("[Info   :Mirror of Memories] Mirror of Memories 0.2.5 loaded.", Game.StartLog);
            Assert.Contains("Bundle loaded: 18 sounds", Game.StartLog);
            Assert.Equal(70, Game.Setting<int>("JpgQuality").Value);
            Assert.Equal(0.8f, Game.Setting<float>("Volume").Value);
            Assert.Equal("0,0,0", Game.Setting<string>("HandOffset").Value);
            // The raised view's hint line shows the turn key taken from the config file, and the
            // final Block lowers it again.
            Game.Fresh();
            // The config file set the turn key to X; the view's hint line shows it.
            string view = Game.Run("give VM_Mirror", "equip VM_Mirror", "press Block", "wait 0.1", "view");
            Assert.Contains("[X] wide / tall", view);
            Game.Run("press Block");
        }

        [Fact]
        public void PrefabsAreBuiltOnceWithTheirRecipes()
        {
            // The prefabs must be built exactly once, even though the harness may start things
            // more than once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Game.StartLog, "prefabs registered"));
            // Raising the vanilla-prefabs event again must not add the recipes a second time. The
            // Single check on VM_Cauldron below confirms this.
            Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
            string recipes = Game.Run("recipes");
            Assert.Contains("recipe VM_Mirror at forge level 1: Bronze 2, FineWood 3, GreydwarfEye 2", recipes);
            Assert.DoesNotContain("VM_Photo", recipes);
            Assert.Contains("piece VM_Cauldron (Cauldron of Visions) in Hammer, Crafting, at piece_workbench: Stone 10, Wood 8, Bronze 2, GreydwarfEye 4", recipes);
            Assert.Contains("piece VM_FrameS (Small carved frame) in Hammer, Furniture, at piece_workbench: Wood 4, Resin 1", recipes);
            Assert.Contains("piece VM_FrameM (Carved frame) in Hammer, Furniture, at piece_workbench: FineWood 4, Resin 2", recipes);
            Assert.Contains("piece VM_FrameL (Great carved frame) in Hammer, Furniture, at piece_workbench: FineWood 8, Resin 3", recipes);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(recipes, "VM_Cauldron"));
        }

        [Fact]
        public void ItemNamesFollowTheLanguage()
        {
            Game.Fresh();
            Assert.Contains("1: Mirror of Memories x1", Game.Run("give VM_Mirror", "bag"));
            Assert.Contains("1: Зеркало памяти x1", Game.Run("language Russian", "bag"));
            // Switches back to English so later tests see English names.
            Game.Run("language English");
        }

        [Fact]
        public void WithoutTheBundleNothingAfterItIsSetUp()
        {
            Assert.NotNull(Game.World);
            string bundle = Path.Combine(System.AppContext.BaseDirectory, "volvamirror");
            // The bundle is renamed rather than deleted, and the finally block renames it back
            // even if the plugin throws.
            File.Move(bundle, bundle + ".away");
            string output;
            // Capture collects the log output written while a second Plugin component is added.
            try { output = Host.World.Capture(() => new UnityEngine.GameObject("second").AddComponent<Plugin>()); }
            finally { File.Move(bundle + ".away", bundle); }
            Assert.Contains("[Error  :Mirror of Memories] Asset bundle not found: " + bundle, output);
            // Without the bundle, nothing after the bundle step runs, so the load message never
            // appears.
            Assert.DoesNotContain("loaded.", output);
        }
    }
}
