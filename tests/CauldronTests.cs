/*
 * Tests for the Cauldron of Visions, which turns a frozen vision stored in a Mirror of Memories
 * into a picture item, driven through the text commands of Game.Run, whose returned log the
 * asserts search. Each test starts a fresh world through the Cauldron helper and builds at its own
 * x, so placements never overlap. Shots live in the mirror's vm_shots custom data as id:L or id:P
 * entries joined by semicolons; developing an L entry gives vm_tall=0 and a P entry vm_tall=1.
 * Develop needs one leather scrap and one resin, the panel lists the shots as cells, and a
 * finished picture goes to the bag or, if it is full, to the ground.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VolvaMirror.Tests
{
    public class CauldronTests
    {
        /// <summary>A cauldron built 3 m ahead of the player, who stands at x and looks at it.</summary>
        private static VisionCauldron Cauldron(float x, string shots)
        {
            Game.Fresh();
            Game.Run($"move {x} 0 0", $"look {x} 0 3", "give Hammer", "place VM_Cauldron", "build", $"look {x} 0.5 3");
            if (shots != null)
            {
                Game.Run("give VM_Mirror");
                Game.World.Player.GetInventory().GetAllItems().First(i => Mirror.IsMirror(i)).m_customData["vm_shots"] = shots;
            }
            return Game.World.Player.GetHoverObject().GetComponentInParent<VisionCauldron>();
        }

        /// <summary>
        /// Registers a picture texture for each id before it is developed; these come out 800x600,
        /// as the inspect asserts show.
        /// </summary>
        private static void Pictures(params string[] ids)
        {
            foreach (string id in ids) Game.Picture(id);
        }

        [Fact]
        public void UseNeedsAMirrorWithVisions()
        {
            Cauldron(20f, null);
            string hover = Game.Run("hover");
            Assert.Contains("Cauldron of Visions", hover);
            Assert.Contains("[<color=yellow><b>E</b></color>] Develop a vision", hover);
            // Without a mirror Use refuses, and a mirror with no vm_shots refuses with a different
            // message, so no panel ever opens.
            Assert.Contains("[message] You need a Mirror of Memories with frozen visions.", Game.Run("press Use"));
            Assert.Contains("[message] There are no frozen visions in your mirror.", Game.Run("give VM_Mirror", "press Use"));
            Assert.Contains("no panel open", Game.Run("ui"));
        }

        [Fact]
        public void ThePanelListsTheShotsAndThePrice()
        {
            Pictures("00000000000000c1", "00000000000000c2", "00000000000000c3", "00000000000000c4");
            // Four shots give four cells, and the last one, cell 4, starts selected.
            Cauldron(24f, "00000000000000c1:L;00000000000000c2:P;00000000000000c3:L;00000000000000c4:L");
            string ui = Game.Run("press Use", "ui");
            Assert.Contains("text Cauldron of Visions", ui);
            Assert.Contains("text Choose a vision frozen in your mirror", ui);
            // Prices show the bag's count in brackets, red at 0 and green once it is met, and
            // Develop stays disabled until both are in the bag.
            Assert.Contains("text Price:  <color=#FF8A80>1 Leather scraps (0)</color>,  <color=#FF8A80>1 Resin (0)</color>", ui);
            Assert.Contains("button [Develop] (disabled)", ui);
            Assert.Contains("cell 2: 800x600 in (135.00, 180.00)", ui);
            Assert.Contains("cell 4 (selected): 800x600 in (240.00, 180.00)", ui);
            Assert.Contains("not interactable", Game.Run("click Develop"));

            ui = Game.Run("give LeatherScraps", "give Resin", "cell 1", "ui");
            Assert.Contains("cell 1 (selected)", ui);
            Assert.Contains("<color=#C8F0B0>1 Leather scraps (1)</color>,  <color=#C8F0B0>1 Resin (1)</color>", ui);
            Assert.Contains("button [Develop]\n", ui);

            // Fading asks once; after 3 s the question lapses and the next click only asks again.
            Assert.Contains("button [Really fade it?]", Game.Run("click Let it fade", "ui"));
            Assert.Contains("button [Let it fade]", Game.Run("wait 3.2", "ui"));
            // Fading the selected cell 1 removes c1 from vm_shots, so only three cells remain and
            // the selection falls on the new last cell, 3.
            ui = Game.Run("click Let it fade", "click Really fade it?", "ui");
            Assert.DoesNotContain("cell 4", ui);
            Assert.Contains("cell 3 (selected)", ui);
            Assert.Contains("{vm_shots=00000000000000c2:P;00000000000000c3:L;00000000000000c4:L}", Game.Run("bag"));

            // Close, Escape, a second Use and walking 3 m behind the player's start each shut the
            // panel.
            Assert.Contains("no panel open", Game.Run("click Close", "ui"));
            Assert.Contains("no panel open", Game.Run("press Use", "key Escape", "ui"));
            Assert.Contains("no panel open", Game.Run("press Use", "wait 0.1", "press Use", "ui"));
            Assert.Contains("no panel open", Game.Run("press Use", "move 24 0 -3", "ui"));
        }

        [Fact]
        public void DevelopingTurnsAShotIntoAPictureItem()
        {
            Pictures("00000000000000d1", "00000000000000d2");
            VisionCauldron cauldron = Cauldron(28f, "00000000000000d1:L;00000000000000d2:L");
            // Two leather scraps are given so the bag can be checked to have lost exactly one.
            string log = Game.Run("give LeatherScraps 2", "give Resin", "press Use", "click Develop", "ui", "hover");
            // Another player's develop, sent before this one reached them, leaves this run alone.
            cauldron.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "VM_Develop", "00000000000000d9", true, 42L);
            Assert.Contains("no panel open", log);
            Assert.Contains("A vision is rising...", log);
            // While a vision rises the cauldron refuses new work.
            Assert.Contains("[message] The cauldron is still at work", Game.Run("press Use"));
            // At 1.5 s the cauldron's canvas already shows the developing shot, which is d2, the
            // selected last entry.
            Assert.Contains("CanvasPhoto: shown, scale (0.60, 0.45, 1.00), material VM_PhotoInstance, texture vm_photo_00000000000000d2 800x600", Game.Run("wait 1.5", "inspect"));

            // By 3.5 s the picture is done: d2 has left the mirror, one of each price item is
            // spent, and the item carries the shot's id, tall flag, maker and day.
            log = Game.Run("wait 2", "bag");
            Assert.Contains("[message] The vision has taken shape", log);
            Assert.Contains("Mirror of Memories x1 {vm_shots=00000000000000d1:L}", log);
            Assert.Contains("Leather scraps x1", log);
            Assert.DoesNotContain("Resin", log);
            Assert.Contains("Frozen vision x1 {vm_photo=00000000000000d2, vm_tall=0, vm_by=Halla, vm_day=1}", log);
            // After a further 9 s the hover offers Develop again.
            Assert.Contains("Develop a vision", Game.Run("wait 9", "hover"));
        }

        [Fact]
        public void WithAFullBagThePictureLandsOnTheGround()
        {
            Pictures("00000000000000e1");
            Cauldron(32f, "00000000000000e1:P");
            // 1500 stones are added after Develop is clicked, so the bag is full when the picture
            // is finished.
            Game.Run("give LeatherScraps", "give Resin", "press Use", "click Develop", "give Stone 1500");
            string log = Game.Run("wait 3.5", "ground");
            Assert.Contains("[message] Your bag is full: the picture lies on the ground", log);
            // The dropped picture lies at the point the player looks at, and its P shot makes it
            // tall.
            Assert.Matches(@"VM_Photo x1 at \(32\.00, 0\.50, 3\.00\) \{vm_photo=00000000000000e1, vm_tall=1, vm_by=Halla, vm_day=1\}", log);
        }

        [Fact]
        public void DevelopRefusesWithoutThePrice()
        {
            VisionCauldron cauldron = Cauldron(36f, "00000000000000f1:L");
            Game.Run("give Resin");
            Player p = Game.World.Player;
            ItemDrop.ItemData mirror = Mirror.Any(p);
            // Develop is called directly with only resin in the bag; Capture collects the messages
            // it sends, and the call must return false.
            string log = Host.World.Capture(() => Assert.False(cauldron.Develop(p, mirror, Mirror.Shots(mirror)[0])));
            Assert.Contains("[message] You need 1 leather scrap and 1 resin", log);
            // A refused Develop spends nothing, keeps the shot in the mirror and leaves the
            // cauldron idle.
            Assert.Contains("Resin x1", Game.Run("bag"));
            Assert.Single(Mirror.Shots(mirror));
            Assert.False(cauldron.Busy);
        }

        [Fact]
        public void APictureItemShowsItsPictureMakerAndDay()
        {
            // A 600x800 picture is registered before Fresh, and it is still shown after Fresh.
            Game.Picture("00000000000000a7", 600, 800);
            Game.Fresh();
            Game.World.Player.GetInventory().AddItem(PhotoItems.Make(new PhotoItems.Info { Id = "00000000000000a7", Tall = true, By = "Sigrun", Day = 4 }));
            Assert.EndsWith("by Sigrun · day 4 · tall\n", Game.Run("tooltip 1"));
            // The icon is a square 600x600 thumbnail made from the 600x800 picture.
            Assert.StartsWith("vm_thumb_00000000000000a7 600x600 of vm_photo_00000000000000a7 600x800", Game.Run("icon 1"));

            ItemDrop.DropItem(PhotoItems.FirstInBag(Game.World.Player), 1, new Vector3(40f, 0f, 0f), Quaternion.identity).name = "photo_a7";
            // The short wait lets the dropped item show its picture, whose 0.14 by 0.18 scale
            // keeps the 600:800 ratio.
            string ground = Game.Run("wait 0.1", "inspect photo_a7");
            Assert.Contains("Photo: shown, scale (0.14, 0.18, 1.00), material VM_PhotoInstance, texture vm_photo_00000000000000a7 600x800", ground);
            Assert.DoesNotContain("Raspberry", ground);
        }
    }
}
