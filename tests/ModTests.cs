/*
 * Checks that registering the mod makes the gym skip block 182, and that unregistering it restores
 * loading.
 */
using Celeste;
using Xunit;

namespace RotationCollab.Tests {
    public class ModTests {
        const string Room = "<level name=\"A-01\"><entities><fallingBlock id=\"182\" /></entities></level>";

        [Fact]
        public void LoadInstallsTheHooksAndUnloadRemovesThem() {
            using (new Loaded())
                Assert.Contains(new EntityID("A-01", 182), Loaded.Enter(Loaded.Gym, Room).Session.DoNotLoad);
            Assert.Empty(Loaded.Enter(Loaded.Gym, Room).Session.DoNotLoad);
        }
    }
}
