/*
 * Tests how pictures move between clients and the world's server over the VolvaMirror_Photos RPC.
 * The tests use message kinds 1 to upload, 2 to ask, 3 to answer with a size, and 5 to ask every
 * peer for a picture the server lacks. Pictures go to the local cache and to the world folder.
 * Each test fakes peers with "peer N" commands and reads the "[to N]" lines from the log.
 * HangOnNewFrame reuses FrameTests to put a frame on a wall and give the player a photo item to
 * hang in it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace VolvaMirror.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// The RPC name is written before the numeric kind in every peer command and log line.
        /// </summary>
        private const string Rpc = "VolvaMirror_Photos";

        private static string Jpg(string name, int w)
        {
            string file = Path.Combine(Game.Folder, name);
            // Writes a w-by-w JPEG at quality 80; only its byte length is compared later.
            File.WriteAllBytes(file, new Texture2D(w, w).EncodeToJPG(80));
            return file;
        }

        private static void HangOnNewFrame(float x, string id)
        {
            FrameTests.FrameOnWall(x);
            // Day and the author name are only there to fill in the photo item.
            Game.World.Player.GetInventory().AddItem(PhotoItems.Make(new PhotoItems.Info { Id = id, By = "Halla", Day = 1 }));
        }

        [Fact]
        public void APictureGoesUpOnceAndIsNeverOverwritten()
        {
            string cached = Game.Picture("00000000000a0001");
            HangOnNewFrame(80f, "00000000000a0001");
            // The Use presses hang the photo and then use the frame again. The upload must happen
            // only once, and the world copy must match the cached bytes exactly.
            string log = Game.Run("press Use", "wait 0.6", "press Use", "press Use", "wait 0.6");
            Assert.Single(Regex.Matches(log, "Picture 00000000000a0001 sent to the server of this world."));
            Assert.Equal(File.ReadAllBytes(cached), File.ReadAllBytes(Game.WorldFile("00000000000a0001")));

            // A second upload under the same id, with different bytes, leaves the stored file as
            // it was.
            Game.Run("peer 101", $"peer 101 {Rpc} 1 00000000000a0001 " + Jpg("other.jpg", 16));
            Assert.Equal(File.ReadAllBytes(cached), File.ReadAllBytes(Game.WorldFile("00000000000a0001")));

            string big = Path.Combine(Game.Folder, "big.bin");
            // (2 << 20) + 1 is 2,097,153 bytes, one byte over 2 MiB, so the upload is turned down.
            File.WriteAllBytes(big, new byte[(2 << 20) + 1]);
            Assert.Contains("Picture 00000000000a0002 too big, ignored.", Game.Run($"peer 101 {Rpc} 1 00000000000a0002 {big}"));
            Assert.False(File.Exists(Game.WorldFile("00000000000a0002")));
        }

        [Fact]
        public void TheServerSendsWhatItHoldsFillingItsWorldFolderFromItsCache()
        {
            Game.Run("peer 102");
            // The world folder is created first, so a file can be stored in it without any upload.
            Directory.CreateDirectory(Path.GetDirectoryName(Game.WorldFile("x")));
            File.Copy(Jpg("stored.jpg", 32), Game.WorldFile("00000000000b0001"), true);
            int size = (int)new FileInfo(Game.WorldFile("00000000000b0001")).Length;
            Assert.Contains($"[to 102] {Rpc} 3 00000000000b0001 {size}", Game.Run($"peer 102 {Rpc} 2 00000000000b0001"));

            // The picture is only in the local cache, so answering from it also copies it into the
            // world folder.
            string cached = Game.Picture("00000000000b0002");
            string log = Game.Run($"peer 102 {Rpc} 2 00000000000b0002");
            Assert.Contains($"[to 102] {Rpc} 3 00000000000b0002 {new FileInfo(cached).Length}", log);
            Assert.True(File.Exists(Game.WorldFile("00000000000b0002")));
        }

        [Fact]
        public void AMissingPictureIsAskedOfEveryPeerAndRelayedToThoseWaiting()
        {
            // The server lacks the picture, so it sends kind 5 to every peer, the asker included,
            // and does not answer with kind 3 yet.
            string log = Game.Run("peer 103", "peer 104", $"peer 103 {Rpc} 2 00000000000c0001");
            Assert.Contains($"[to 103] {Rpc} 5 00000000000c0001", log);
            Assert.Contains($"[to 104] {Rpc} 5 00000000000c0001", log);
            Assert.DoesNotContain($"{Rpc} 3", log);

            string pic = Jpg("relay.jpg", 24);
            // When an upload arrives, only the waiting peer 103 gets it relayed, and the uploader
            // is not sent it back. A repeat upload sends nothing, because nobody is waiting any
            // more.
            log = Game.Run($"peer 104 {Rpc} 1 00000000000c0001 {pic}");
            Assert.Contains($"[to 103] {Rpc} 3 00000000000c0001 {new FileInfo(pic).Length}", log);
            Assert.DoesNotContain("[to 104]", log);
            Assert.DoesNotContain("[to", Game.Run($"peer 104 {Rpc} 1 00000000000c0001 {pic}"));
        }

        [Fact]
        public void ALackingPictureIsFetchedAtMostFourTimesThenShownEverywhere()
        {
            const string id = "00000000000d0001";
            HangOnNewFrame(84f, id);
            string log = Game.Run("peer 105", "press Use");
            Game.Run("give VM_Mirror");
            Player p = Game.World.Player;
            ItemDrop.ItemData mirror = p.GetInventory().GetAllItems().First(i => Mirror.IsMirror(i));
            mirror.m_customData["vm_shots"] = id + ":L";
            p.EquipItem(mirror);
            p.GetInventory().AddItem(PhotoItems.Make(new PhotoItems.Info { Id = id }));
            // The named ground drop lets "inspect photo_d0001" find it later. Together with the
            // frame and the held mirror, this gives three places that must show the picture.
            ItemDrop.DropItem(PhotoItems.Make(new PhotoItems.Info { Id = id }), 1, new Vector3(84f, 0f, 0f), Quaternion.identity).name = "photo_d0001";

            // Pacing is switched off so the 100-second wait runs at once, and it is restored in
            // the finally block.
            Engine.Paced = false;
            try { log += Game.Run("wait 100"); }
            finally { Engine.Paced = true; }
            // The picture is asked for exactly four times; the fourth log line is marked "try 4".
            Assert.Equal(4, Regex.Matches(log, "Asked the server for picture " + id).Count);
            Assert.Contains("(again, try 4)", log);
            Assert.Contains($"[to 105] {Rpc} 5 {id}", log);

            // Once the picture arrives, the frame, the mirror glass, the dropped photo and the
            // inventory icon all pick it up.
            log = Game.Run($"peer 105 {Rpc} 1 {id} " + Jpg("fetched.jpg", 40), "wait 0.6", "inspect", "inspect RightHand", "inspect photo_d0001", "icon 3");
            Assert.Contains("Received picture " + id, log);
            Assert.True(File.Exists(Game.Cache(id)));
            // Three scenes show the full 40x40 texture, and the icon shows a thumbnail of the same
            // size.
            Assert.Equal(3, Regex.Matches(log, $"texture vm_photo_{id} 40x40").Count);
            Assert.Contains($"vm_thumb_{id} 40x40", log);
        }

        [Fact]
        public void ANeedIsAnsweredFromTheCacheAndBadIdsAreIgnored()
        {
            Game.Picture("00000000000e0001");
            Assert.Contains("The server asked for picture 00000000000e0001, sent it.", Game.Run("peer 106", $"peer 106 {Rpc} 5 00000000000e0001"));
            Assert.True(File.Exists(Game.WorldFile("00000000000e0001")));

            // A path with slashes, an id with a non-hex character and a seventeen-character id all
            // get no reply and no server log line.
            string log = Game.Run($"peer 106 {Rpc} 2 ../../../secret", $"peer 106 {Rpc} 2 00000000000e000g", $"peer 106 {Rpc} 2 00000000000e00011");
            Assert.DoesNotContain("[to", log);
            Assert.DoesNotContain("Server:", log);
            // Get returns null for an id that is not sixteen hex digits.
            Assert.Null(PhotoStore.Get("not-an-id"));
        }
    }
}
