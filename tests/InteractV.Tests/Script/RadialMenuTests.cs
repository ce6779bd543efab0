using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.UI;
using RadialMenuUI;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// Wheel input a test steers: where the stick points, and controls pressed for the next
    /// Update only (each press is used up when the wheel reads it).
    /// </summary>
    internal sealed class ScriptedRadialInput : IRadialMenuInput
    {
        public float? Angle;
        public bool Next, Prev, OpenSubmenu, Back, Confirm, Cancel;

        /// <summary>Points the stick at the middle of a slot of a ring of the given size.</summary>
        public void PointAt(int slot, int slotCount)
        {
            Angle = slot * 360f / slotCount;
        }

        public void BeginFrame() { }

        public void ResetForOpen()
        {
            Angle = null;
        }

        public bool TryGetDirection(out float angleDegTopBased, out float magnitude)
        {
            angleDegTopBased = Angle ?? 0f;
            magnitude = Angle.HasValue ? 1f : 0f;
            return Angle.HasValue;
        }

        public bool NextVariantPressed() => Take(ref Next);
        public bool PrevVariantPressed() => Take(ref Prev);
        public bool OpenSubmenuPressed() => Take(ref OpenSubmenu);
        public bool BackToParentPressed() => Take(ref Back);
        public bool ConfirmPressed() => Take(ref Confirm);
        public bool HoldPressed() => true;
        public bool ConfirmReleased() => false;
        public bool CancelPressed() => Take(ref Cancel);

        private static bool Take(ref bool flag)
        {
            bool value = flag;
            flag = false;
            return value;
        }
    }

    public class RadialMenuTests
    {
        private readonly ScriptedRadialInput input = new ScriptedRadialInput();
        private readonly RadialMenuController wheel;

        public RadialMenuTests()
        {
            World.Reset();
            wheel = new RadialMenuController(input);
        }

        [Theory]
        [InlineData(8, 0f, 0)]
        [InlineData(8, 22f, 0)]
        [InlineData(8, 23f, 1)]
        [InlineData(8, 90f, 2)]
        [InlineData(8, 180f, 4)]
        [InlineData(8, 340f, 0)]
        [InlineData(4, 44f, 0)]
        [InlineData(4, 46f, 1)]
        [InlineData(4, 270f, 3)]
        [InlineData(6, 149f, 2)]
        [InlineData(6, 151f, 3)]
        public void SlotZeroSitsAtTheTopAndSlotsRunClockwise(int slotCount, float angle, int slot)
        {
            wheel.Open(new RadialMenuDef("ring", slotCount));
            input.Angle = angle;
            wheel.Update();
            Assert.Equal(slot, wheel.HoveredSlot);
        }

        [Fact]
        public void HighlightStaysWhenTheStickGoesBackToTheCentre()
        {
            wheel.Open(new RadialMenuDef("ring", 8));
            Assert.Equal(-1, wheel.HoveredSlot);
            input.PointAt(5, 8);
            wheel.Update();
            input.Angle = null;
            wheel.Update();
            Assert.Equal(5, wheel.HoveredSlot);
        }

        [Fact]
        public void HoveringAnEntryPreviewsItAndConfirmingRunsItsHandlerAndCloses()
        {
            var previews = new List<RadialMenuResult>();
            var confirmed = new List<RadialMenuResult>();
            var menu = new RadialMenuDef("main", 4);
            menu.AddEntry(new RadialEntryDef("wave", 0).OnConfirmed(confirmed.Add));
            menu.AddEntry(new RadialEntryDef("call", 1) { Label = "Call" }
                .AddVariant("near", "Near").AddVariant("far", "Far")
                .OnConfirmed(confirmed.Add));
            wheel.SelectionChanged += previews.Add;
            wheel.Open(menu);

            input.PointAt(1, 4);
            wheel.Update();
            input.Next = true;
            wheel.Update();
            Assert.Equal(new[] { "near", "far" }, previews.Select(p => p.VariantId));

            input.Confirm = true;
            wheel.Update();
            Assert.True(wheel.PressedThisFrame);
            Assert.True(wheel.ConfirmAndClose(true));

            RadialMenuResult result = Assert.Single(confirmed);
            Assert.Equal("main", result.MenuId);
            Assert.Equal("call", result.EntryId);
            Assert.Equal("Call", result.EntryLabel);
            Assert.Equal(1, result.SlotIndex);
            Assert.Equal("far", result.VariantId);
            Assert.Equal(1, result.VariantIndex);
            Assert.False(wheel.IsOpen);
        }

        [Fact]
        public void VariantsWrapAroundBothWays()
        {
            var menu = new RadialMenuDef("main", 4);
            var entry = new RadialEntryDef("pick", 2).AddVariant("a", "A").AddVariant("b", "B").AddVariant("c", "C");
            menu.AddEntry(entry);
            wheel.Open(menu);
            input.PointAt(2, 4);
            input.Prev = true;
            wheel.Update();
            Assert.Equal(2, wheel.GetSelectedVariantIndex(entry));
            input.Next = true;
            wheel.Update();
            Assert.Equal(0, wheel.GetSelectedVariantIndex(entry));
        }

        [Fact]
        public void EmptySlotConfirmsNothingAndAKeepOpenEntryLeavesTheWheelOpen()
        {
            int runs = 0;
            var menu = new RadialMenuDef("main", 4);
            menu.AddEntry(new RadialEntryDef("page", 0).OnConfirmed(_ => runs++).KeepOpenAfterConfirm());
            wheel.Open(menu);

            input.PointAt(2, 4);
            wheel.Update();
            Assert.False(wheel.ConfirmAndClose(true));
            Assert.True(wheel.IsOpen);

            input.PointAt(0, 4);
            wheel.Update();
            Assert.True(wheel.ConfirmAndClose(true));
            Assert.True(wheel.ConfirmAndClose(true));
            Assert.Equal(2, runs);
            Assert.True(wheel.IsOpen);
        }

        [Fact]
        public void SubmenusOpenAndBackStepsOutToTheParentThenCloses()
        {
            var shown = new List<string>();
            var sub = new RadialMenuDef("sub", 8);
            sub.AddEntry(new RadialEntryDef("leaf", 5));
            var root = new RadialMenuDef("root", 4);
            root.AddEntry(new RadialEntryDef("more", 3).WithSubmenu(sub));
            wheel.MenuChanged += m => shown.Add(m.Id);
            wheel.Open(root);

            input.PointAt(3, 4);
            input.OpenSubmenu = true;
            wheel.Update();
            Assert.Same(sub, wheel.Current);
            Assert.Equal(-1, wheel.HoveredSlot);

            input.Back = true;
            wheel.Update();
            Assert.Same(root, wheel.Current);

            // Confirming a submenu entry opens it too, and the wheel stays open.
            input.PointAt(3, 4);
            wheel.Update();
            Assert.True(wheel.ConfirmAndClose(true));
            Assert.Same(sub, wheel.Current);
            Assert.True(wheel.GoBack());

            input.Back = true;
            wheel.Update();
            Assert.False(wheel.IsOpen);
            Assert.Equal(new[] { "sub", "root", "sub", "root" }, shown);
        }

        [Fact]
        public void BackingOutOfAMenuWithABackMenuShowsTheBackMenu()
        {
            var fallback = new RadialMenuDef("fallback", 8);
            var crowd = new RadialMenuDef("crowd", 6).WithBackMenu(fallback);
            crowd.AddEntry(new RadialEntryDef("back", 5).OnConfirmed(_ => wheel.GoBack()).KeepOpenAfterConfirm());
            wheel.Open(crowd);
            input.PointAt(5, 6);
            wheel.Update();
            Assert.True(wheel.ConfirmAndClose(true));
            Assert.True(wheel.IsOpen);
            Assert.Same(fallback, wheel.Current);
        }

        [Fact]
        public void TheHoveredEntryIsDrawnThroughTheHost()
        {
            var menu = new RadialMenuDef("main", 4);
            menu.AddEntry(new RadialEntryDef("wave", 1) { Label = "Wave" });
            wheel.Open(menu);
            input.PointAt(1, 4);
            Screen.TakeEntries();
            wheel.Update();
            Assert.Contains(Screen.TakeEntries(), e => e.Kind == ScreenEntryKind.Text && e.Text.Contains("Wave"));
        }

        [Fact]
        public void NearbyPedsSubmenuListsTheWorldsPedsAndConfirmingOneTakesItOver()
        {
            Ped player = Game.Player.Character;
            Ped stranger = World.CreatePed(new Model("a_m_y_skater_01"), player.Position + new Vector3(4f, 0f, 0f));
            var script = ScriptStart.New();
            try
            {
                // The fallback menu is the wheel the script opens when no crowd partner is at hand;
                // its nearby-peds entry sits at slot 3.
                MethodInfo build = typeof(InteractVScript).GetMethod("BuildFallbackMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                var menu = (RadialMenuDef)build.Invoke(script, new object[] { player });
                RadialEntryDef nearby = menu.GetEntryAtSlot(3);
                Assert.NotNull(nearby?.Submenu);
                string handle = stranger.Handle.ToString(CultureInfo.InvariantCulture);
                RadialEntryDef strangerEntry = Assert.Single(nearby.Submenu.Entries, e => e.Submenu == null && e.Id.EndsWith(handle));

                wheel.Open(menu);
                input.PointAt(3, menu.SlotCount);
                input.OpenSubmenu = true;
                wheel.Update();
                Assert.Same(nearby.Submenu, wheel.Current);

                input.PointAt(strangerEntry.SlotIndex, nearby.Submenu.SlotCount);
                wheel.Update();
                Assert.True(wheel.ConfirmAndClose(true));

                Assert.False(wheel.IsOpen);
                Assert.Equal(stranger.Handle, Game.Player.Character.Handle);
            }
            finally
            {
                // The script's services are static while it runs (the faction economy among them).
                script.RaiseAborted();
            }
        }
    }
}
