/*
 * These tests cover the Util string, dialog and number helpers, and Lua's EntityData tie to the
 * loaded room.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Xunit;

namespace RotationCollab.Tests {
    public class UtilTests {
        [Fact]
        public void DialogHelpersGiveTheLineOrTheKey() {
            Assert.Equal("Oh, shut up already.", "RotationCollab_Lobby_Badeline_Shut_Up".DialogOrKey());
            Assert.Equal("RotationCollab_Missing", "RotationCollab_Missing".DialogOrKey());
            Assert.StartsWith("RotationCollab{break}{break}Lobby", "RotationCollab_credits".DialogRawOrKey());
        }

        [Fact]
        public void FormatWithLogsABadFormatAndGivesItBack() {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The finally block restores the console even when the assertion fails, so later tests
            // do not write into this writer.
            try {
                Assert.Equal("{0} of {1}", "{0} of {1}".FormatWith(1));
            } finally {
                Console.SetOut(console);
            }
            // The error log is checked only after restoring the console, from what FormatWith
            // printed when given too few arguments.
            Assert.StartsWith("[Error] [RotationCollab.Util.FormatWith]", output.ToString());
        }

        [Fact]
        public void ClampBoundsTheValue() {
            Assert.Equal(new[] { 0, 5, 10 }, new[] { -3, 5, 12 }.Select(v => v.Clamp(0, 10)));
        }

        [Fact]
        public void LuaEntityDataIsTiedToTheCurrentRoom() {
            using (new Loaded()) {
                Level level = Loaded.Enter("Other/Map", "<level name=\"a\" />");
                // The EntityData must point at the very LevelData of the session's current room,
                // not at a copy.
                Assert.Same(level.Session.LevelData, Lua.EntityData(1, "npc", Vector2.Zero, null, 8, 8, null, level).Level);
            }
        }
    }
}
