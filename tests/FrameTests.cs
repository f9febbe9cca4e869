/*
 * Tests for the carved frame, which hangs a picture item on a wall and takes it down again, run
 * through Game.Run commands like the cauldron tests. FrameOnWall builds a wall and a frame and
 * leaves the player hovering it, and GivePicture adds picture items whose texture size follows
 * their tall flag. A hung wide picture shows at 0.76 by 0.57, and a tall one at 0.57 by 0.76 with
 * the frame turned 90 degrees. The waits of 0.6 s give a hang or take-down time to show before the
 * asserts read it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VolvaMirror.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// A tall picture is registered as 600x800 and a wide one as 800x600, matching the Tall
        /// flag stored in the item.
        /// </summary>
        private static void GivePicture(string id, bool tall, string by = "Halla", int day = 2)
        {
            Game.Picture(id, tall ? 600 : 800, tall ? 800 : 600);
            Game.World.Player.GetInventory().AddItem(PhotoItems.Make(new PhotoItems.Info { Id = id, Tall = tall, By = by, Day = day }));
        }

        /// <summary>A wall 4 m ahead (its face at z = 3.9) with a carved frame built on it, hovered.</summary>
        internal static void FrameOnWall(float x)
        {
            Game.Fresh();
            // The hammer is given first, so it takes the first bag slot and the pictures given
            // later follow it.
            Game.Run($"wall {x} 1.5 4 3 3 0.2", "give Hammer", $"move {x} 0 1.5", $"look {x} 1.7 3.9", "place VM_FrameM", "build", $"look {x} 1.6 3.9");
        }

        [Fact]
        public void TheGhostTurnsToTheWallAndStandsClearOfIt()
        {
            Game.Fresh();
            Game.Run("wall 10 1.5 4 3 3 0.2 30", "give Hammer", "move 10 0 1.5");
            // On the 30-degree wall the ghost turns to 30 and sits at z 3.88, 0.02 m clear of the
            // face at 3.9; aimed at the ground it stands upright at the hit point facing 0.
            Assert.Contains("ghost at (10.00, 1.70, 3.88) facing 30", Game.Run("look 10 1.7 3.9", "place VM_FrameM"));
            Assert.Contains("ghost at (10.00, 0.00, 3.00) facing 0", Game.Run("look 10 0 3", "place VM_FrameM").Replace("-0.00", "0.00"));

            // A bump sticking 0.1 m out of a flat wall under the frame's face pushes the frame out by as much.
            Game.Run("wall 14 1.5 4 3 3 0.2", "wall 14.25 1.7 3.85 0.1 0.1 0.1", "move 14 0 1.5");
            Assert.Contains("ghost at (14.00, 1.70, 3.80) facing 0", Game.Run("look 14 1.7 3.9", "place VM_FrameM"));
            Assert.Contains("placed VM_FrameM at (14.00, 1.70, 3.80) facing 0", Game.Run("build"));
        }

        [Fact]
        public void UseHangsTheFirstPictureAndTakesItDown()
        {
            FrameOnWall(50f);
            string hover = Game.Run("hover");
            Assert.Contains("Carved frame\n[<color=yellow><b>E</b></color>] Hang a picture from your bag\n[<color=yellow><b>1-8</b></color>] Hang the chosen picture", hover);
            // Use with no picture in the bag refuses with a message.
            Assert.Contains("[message] You have no frozen visions to hang", Game.Run("press Use"));

            GivePicture("0000000000000b01", false);
            GivePicture("0000000000000b02", true);
            // With two pictures in the bag, Use hangs the first one given, b01, and leaves b02 in
            // the bag.
            string log = Game.Run("press Use", "wait 0.6", "hover", "inspect");
            string bag = Game.Run("bag");
            Assert.DoesNotContain("vm_photo=0000000000000b01", bag);
            Assert.Contains("Frozen vision x1 {vm_photo=0000000000000b02", bag);
            Assert.Contains("<color=#C8B88A>Frozen vision · by Halla · day 2</color>\n[<color=yellow><b>E</b></color>] Take the picture down", log);
            Assert.Contains("FrameVisual: shown, scale (1.00, 1.00, 1.00), material VM_Wood", log);
            Assert.Contains("Photo: shown, scale (0.76, 0.57, 1.00), material VM_PhotoInstance, texture vm_photo_0000000000000b01 800x600", log);

            // Taking the picture down returns it with the same data and blanks the photo back to
            // UnityWhite.
            log = Game.Run("press Use", "wait 0.6", "bag", "inspect");
            Assert.Contains("Frozen vision x1 {vm_photo=0000000000000b01, vm_tall=0, vm_by=Halla, vm_day=2}", log);
            Assert.Contains("texture UnityWhite", log);
        }

        [Fact]
        public void AHotbarKeyHangsThatPictureTurnedUprightWhenTall()
        {
            FrameOnWall(54f);
            GivePicture("0000000000000c01", false);
            GivePicture("0000000000000c02", true);
            // Alpha3 picks the third slot, which after the hammer holds the second picture given,
            // c02.
            string log = Game.Run("key Alpha3", "wait 0.6", "inspect");
            Assert.DoesNotContain("vm_photo=0000000000000c02", Game.Run("bag"));
            Assert.Contains("FrameVisual: shown, scale (1.00, 1.00, 1.00), turned (0.00, 0.00, 90.00)", log);
            Assert.Contains("Photo: shown, scale (0.57, 0.76, 1.00), material VM_PhotoInstance, texture vm_photo_0000000000000c02 600x800", log);

            // A filled frame refuses another hang and leaves that picture in the bag.
            Assert.Contains("[message] Take the picture down first", Game.Run("key Alpha2"));
            Assert.Contains("vm_photo=0000000000000c01", Game.Run("bag"));
        }

        [Fact]
        public void TakingDownIntoAFullBagDropsThePicture()
        {
            FrameOnWall(58f);
            GivePicture("0000000000000d01", true);
            // The picture is hung before 1550 stones fill the bag, so taking it down has nowhere
            // to go.
            Game.Run("press Use", "give Stone 1550");
            string log = Game.Run("press Use", "ground");
            Assert.Contains("[message] Your bag is full: the picture lies on the ground", log);
            Assert.Contains("{vm_photo=0000000000000d01, vm_tall=1, vm_by=Halla, vm_day=2}", log);
            // The frame is empty again after the drop.
            Assert.Contains("Hang a picture from your bag", Game.Run("wait 0.6", "hover"));
        }

        [Fact]
        public void AHangThatReachesATakenFrameDropsTheEarlierPicture()
        {
            FrameOnWall(66f);
            GivePicture("0000000000000f01", false);
            Game.Run("press Use");
            // Another player's hang of their own picture, sent before this one reached them.
            Game.World.Player.GetHoverObject().GetComponentInParent<ZNetView>().InvokeRPC("VM_Set", "0000000000000f02", true, "Sigrun", 4);
            string log = Game.Run("wait 0.6", "ground", "hover");
            Assert.Contains("{vm_photo=0000000000000f01, vm_tall=0, vm_by=Halla, vm_day=2}", log);
            Assert.Contains("Frozen vision · by Sigrun · day 4", log);
        }

        [Fact]
        public void DismantlingAFrameDropsItsPicture()
        {
            FrameOnWall(62f);
            GivePicture("0000000000000e01", true, "Sigrun", 5);
            string log = Game.Run("press Use", "dismantle", "ground");
            Assert.Contains("dismantled", log);
            // Dismantling drops the hung picture in front of the wall, at z 3.6, along with four
            // FineWood, and leaves nothing to hover.
            Assert.Matches(@"VM_Photo x1 at \(62\.00, 1\.70, 3\.60\) \{vm_photo=0000000000000e01, vm_tall=1, vm_by=Sigrun, vm_day=5\}", log);
            Assert.Contains("FineWood x4", log);
            Assert.Contains("nothing", Game.Run("hover"));
        }
    }
}
