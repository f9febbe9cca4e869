/*
 * Drives the mirror through the Game harness's text commands and checks the output those commands
 * print. HoldMirror gives each test a fresh world with the mirror equipped, and it can preset the
 * vm_shots list stored on the item. The tests raise the view with Block, zoom with the wheel, turn
 * with SecondaryAttack and X, and lower it again. Freezing takes a shot with Attack, and the crop
 * is checked against a known gradient screen. Other tests check how shot lists are counted and the
 * picture shown on the held glass.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace VolvaMirror.Tests
{
    public class MirrorTests
    {
        /// <summary>
        /// Assumes the mirror is the first item in the bag after Game.Fresh, so the optional shot
        /// list lands on it; passing null keeps the item's own data.
        /// </summary>
        private static void HoldMirror(string shots = null)
        {
            Game.Fresh();
            Game.Run("give VM_Mirror", "equip VM_Mirror");
            if (shots != null) Game.World.Player.GetInventory().GetAllItems()[0].m_customData["vm_shots"] = shots;
        }

        /// <summary>A 1920x1080 screen whose red rises left to right and green bottom to top.</summary>
        private static void GradientScreen()
        {
            var tex = new Texture2D(1920, 1080);
            var px = new Color32[1920 * 1080];
            // Red runs from 0 at x=0 to 255 at x=1919 and green from 0 at y=0 to 255 at y=1079, so
            // any pixel's red and green values give its screen position.
            for (int y = 0; y < 1080; y++)
                for (int x = 0; x < 1920; x++)
                    px[y * 1920 + x] = new Color32((byte)(x * 255 / 1919), (byte)(y * 255 / 1079), 100, 255);
            tex.SetPixels32(px);
            // The gradient goes through a PNG file and the screen command, which makes it the
            // picture that the next freeze will crop.
            string file = Path.Combine(Game.Folder, "gradient.png");
            File.WriteAllBytes(file, tex.EncodeToPNG());
            Game.Run("screen " + file);
        }

        [Fact]
        public void TheViewRisesZoomsTurnsAndLowers()
        {
            HoldMirror();
            // The short wait gives the raise time to apply before the view is printed.
            string up = Game.Run("press Block", "wait 0.1", "view");
            Assert.Contains("active True, selfie False, fov 55.0", up);
            Assert.Contains("camera at (0.00, 1.60, 0.12) looking (0.00, 0.00, 1.00), field of view 55.0", up);
            // At least one renderer must be hidden while looking out through the glass; in selfie
            // mode the count drops to 0.
            Assert.Matches("hud hidden True, hidden renderers [1-9]", up);
            Assert.Contains("caption count: Visions in the mirror: 0/6", up);
            Assert.Contains("caption zoom: x1.0", up);
            Assert.Contains("[X] wide / tall", up);

            // The frost grows in from all four edges of the glass.
            Color32[] frost = GameObject.Find("frost").GetComponent<UnityEngine.UI.Image>().sprite.texture.GetPixels32();
            // Counts pixels in a rectangle of the 512-wide frost texture whose alpha is above 170,
            // so each 8-pixel band measures how etched one rim is.
            int Etched(int x0, int y0, int w, int h)
            {
                int n = 0;
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + w; x++)
                        if (frost[y * 512 + x].a > 170) n++;
                return n;
            }
            int left = Etched(0, 0, 8, 512), right = Etched(504, 0, 8, 512), bottom = Etched(0, 0, 512, 8), top = Etched(0, 504, 512, 8);
            // Each left or bottom rim must have more than half the count of the rim opposite it,
            // so the frost cannot be heavy on one side only.
            Assert.True(left * 2 > right && bottom * 2 > top, $"etched rims: left {left}, right {right}, bottom {bottom}, top {top}");

            // One wheel step gives zoom x1.2 and narrows the field of view from 55.0 to 47.3.
            string zoomed = Game.Run("wheel 1", "wait 1", "view");
            Assert.Contains("fov 47.3", zoomed);
            Assert.Contains("caption zoom: x1.2", zoomed);

            // Turning to selfie moves the camera forward and to the side, and it shows every
            // renderer so the player is visible.
            string selfie = Game.Run("press SecondaryAttack", "wait 1", "view");
            Assert.Contains("selfie True", selfie);
            Assert.Contains("hidden renderers 0", selfie);
            Assert.Contains("The mirror faces you", selfie);
            Assert.Contains("camera at (0.12, 1.60, 1.25)", selfie);

            Assert.Contains("[sound] vm_creak2", Game.Run("key X"));
            // Lowering the view also gives the HUD back and unhides every renderer.
            string down = Game.Run("press Block", "view");
            Assert.Contains("active False", down);
            Assert.Contains("hud hidden False, hidden renderers 0", down);
        }

        [Fact]
        public void MenusAndPuttingTheMirrorAwayLowerTheView()
        {
            HoldMirror();
            // Opening the inventory lowers the view, and Block can raise it again once the
            // inventory is closed.
            Assert.Contains("active False", Game.Run("press Block", "inventory open", "view"));
            Assert.Contains("active True", Game.Run("inventory close", "press Block", "view"));
            Assert.Contains("active False", Game.Run("unequip VM_Mirror", "view"));
            // After a fresh start Block does nothing, because no mirror is equipped.
            Game.Fresh();
            Assert.Contains("active False", Game.Run("press Block", "view"));
        }

        [Fact]
        public void AttackAndBlockAreHeldBackOnlyWhileTheMirrorIsEquipped()
        {
            HoldMirror();
            // While the mirror is equipped, neither attack nor block reaches the player as an
            // action.
            Assert.DoesNotContain("[action]", Game.Run("press Attack", "press Block", "press Block"));
            string away = Game.Run("unequip VM_Mirror", "press Attack", "press Block");
            Assert.Contains("[action] Player attacks", away);
            Assert.Contains("[action] Player blocks", away);
        }

        [Fact]
        public void FreezingCropsTheGlassAndStoresTheShot()
        {
            GradientScreen();
            HoldMirror();
            // Painterly is switched off so the stored pixels keep the gradient's values, and the
            // finally block turns it back on for the other tests.
            ConfigEntry<bool> painterly = Game.Setting<bool>("Painterly");
            painterly.Value = false;
            try
            {
                // The log takes one landscape shot, then turns the glass with X and takes one
                // portrait shot, and the 2.5-second waits let each freeze finish. The peer is
                // there to receive the Snap message.
                string log = Game.Run("peer 201", "press Block", "press Attack", "wait 2.5", "key X", "wait 0.5", "press Attack", "wait 2.5", "press Block", "bag");
                // Shots are stored in order as sixteen lowercase hex digits, a colon, L or P, with
                // entries split by semicolons.
                Match m = Regex.Match(log, "vm_shots=([0-9a-f]{16}):L;([0-9a-f]{16}):P");
                Assert.True(m.Success, log);
                Assert.Contains("[fx] sfx_build_hammer_crystal", log);
                Assert.Contains("[to 201] VolvaMirror_Snap (", log);
                Assert.Contains("Visions in the mirror: 2/6", Game.Run("tooltip 1"));

                // The wide glass is 1065.6x799.2 at (427.2, 140.4) of the screen, the tall one
                // 599.4x799.2 at (660.3, 140.4); red and green tell where each corner came from.
                foreach (var (id, w, h, left, right) in new[] { (m.Groups[1].Value, 800, 600, 57, 198), (m.Groups[2].Value, 600, 800, 88, 167) })
                {
                    Assert.True(File.Exists(Game.WorldFile(id)));
                    var shot = new Texture2D(2, 2);
                    Assert.True(shot.LoadImage(File.ReadAllBytes(Game.Cache(id))));
                    Assert.Equal((w, h), (shot.width, shot.height));
                    // The samples are taken 2 pixels in from the corners. For the wide crop, the
                    // left edge at x=427 gives red 427*255/1919 = 56 and the right edge at 1492
                    // gives 198. The tall crop gives 87 and 167. Both have bottom y=140, which
                    // gives green 33, and top y=939, which gives 221.
                    Color32 bottomLeft = shot.GetPixel(2, 2), topRight = shot.GetPixel(w - 3, h - 3);
                    Assert.InRange(bottomLeft.r, left - 6, left + 6);
                    Assert.InRange(topRight.r, right - 6, right + 6);
                    Assert.InRange(bottomLeft.g, 27, 39);
                    Assert.InRange(topRight.g, 216, 228);
                }
            }
            finally { painterly.Value = true; }
        }

        [Fact]
        public void AFullMirrorFreezesNothing()
        {
            // Six entries already fill the mirror's limit of six.
            HoldMirror("0000000000000001:L;0000000000000002:L;0000000000000003:L;0000000000000004:L;0000000000000005:L;0000000000000006:P");
            string log = Game.Run("press Block", "press Attack", "wait 2", "press Block");
            Assert.Contains("[message] The mirror holds no more visions. Develop them in the Cauldron of Visions.", log);
            // With the mirror full, the freeze neither stores a shot nor sends one.
            Assert.DoesNotContain("taken and sent", log);
            Assert.Contains("Visions in the mirror: 6/6", Game.Run("tooltip 1"));
        }

        [Fact]
        public void OnlyWellFormedShotsCount()
        {
            // Only the first and fifth entries are sixteen hex digits with a single L or P. A bad
            // length, a non-hex character, an extra field or a trailing empty entry are all
            // skipped, so the count is 2.
            HoldMirror("0123456789abcdef:P;bad;0123456789abcdeX:L:extra;short:L;fedcba9876543210:L;");
            string tip = Game.Run("tooltip 1");
            Assert.EndsWith("Visions in the mirror: 2/6\n<color=#9FE8E0>Right mouse: look into the mirror</color>\n", tip);
        }

        [Fact]
        public void TheHeldMirrorShowsTheNewestShotCroppedToItsPane()
        {
            // Picture stores a cached image under an id. The default is taken to be 800x600, and
            // the second call asks for portrait 600x800.
            Game.Picture("00000000000000aa");
            Game.Picture("00000000000000bb", 600, 800);
            HoldMirror("00000000000000bb:P;00000000000000aa:L");
            // The pane is 0.16 x 0.22, so a 4:3 picture keeps its middle 0.545 of the width.
            string glass = Game.Run("wait 0.6", "inspect RightHand");
            // The newest shot is first in the list. The pane's aspect is 0.16/0.22 = 0.727 against
            // the picture's 1.333, so 0.727/1.333 = 0.545 of the width is shown, starting at (1 -
            // 0.545)/2 = 0.227.
            Assert.Contains("Glass: shown, scale (1.00, 1.00, 1.00), material VM_GlassPhoto, texture vm_photo_00000000000000aa 800x600, showing (0.55, 1.00) from (0.23, 0.00)", glass);
        }
    }
}
