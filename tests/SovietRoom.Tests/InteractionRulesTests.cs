/*
 * Checks when the carpet and balcony zones count as open, how a shortcut's zone decides whether it
 * can launch, and how the curtain and close-all rules reset the scene's targets.
 */
using Xunit;

namespace SovietRoom.Tests
{
    public class InteractionRulesTests
    {
        [Fact]
        public void CarpetIsOpenFrom98PercentWithItsTargetAndNeverWhileDragging()
        {
            // 0.97 sits just under the 0.98 threshold, so the carpet is still shut even though its
            // target is open.
            SceneState state = new SceneState { Carpet = 0.97f, CarpetTarget = true };
            Assert.False(InteractionRules.CanAccess(state, ZoneId.Carpet));
            state.Carpet = 0.98f;
            Assert.True(InteractionRules.CanAccess(state, ZoneId.Carpet));
            // A shortcut can launch when its own zone is accessible.
            Assert.True(InteractionRules.CanLaunch(state, new ShortcutItem { Zone = ZoneId.Carpet }));
            state.IsDragging = true;
            Assert.False(InteractionRules.CanAccess(state, ZoneId.Carpet));
            state.IsDragging = false;
            state.CarpetTarget = false;
            Assert.False(InteractionRules.CanAccess(state, ZoneId.Carpet));
        }

        [Fact]
        public void BalconyNeedsBothCurtainAndDoor()
        {
            // The curtain is fully open, but a half-open door still blocks the balcony.
            SceneState state = new SceneState { Curtain = 1f, CurtainTarget = true, Door = 0.5f, DoorTarget = true };
            Assert.False(InteractionRules.CanAccess(state, ZoneId.Balcony));
            state.Door = 1f;
            Assert.True(InteractionRules.CanAccess(state, ZoneId.Balcony));
            // The carpet is closed in this state, so a carpet item can't launch even though the
            // balcony is open.
            Assert.False(InteractionRules.CanLaunch(state, new ShortcutItem { Zone = ZoneId.Carpet }));
        }

        [Fact]
        public void ClosingTheCurtainClosesTheDoorAndCloseAllClearsDragging()
        {
            SceneState state = new SceneState { CurtainTarget = true, DoorTarget = true };
            // Opening the curtain leaves the door target as it was; only closing the curtain
            // forces it shut.
            InteractionRules.SetCurtainTarget(state, true);
            Assert.True(state.DoorTarget);
            InteractionRules.SetCurtainTarget(state, false);
            Assert.False(state.DoorTarget);

            state = new SceneState { CarpetTarget = true, CurtainTarget = true, DoorTarget = true, IsDragging = true };
            InteractionRules.CloseAll(state);
            Assert.False(state.CarpetTarget || state.CurtainTarget || state.DoorTarget || state.IsDragging);
        }
    }
}
