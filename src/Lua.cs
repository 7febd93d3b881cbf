/*
 * Provides one static factory that builds an EntityData from loose values. Its Level field is
 * taken from the given level's current session LevelData.
 */
using System.Collections.Generic;
using Celeste.Mod;
using Celeste;
using Microsoft.Xna.Framework;

namespace RotationCollab {
    public static class Lua {
        public static EntityData EntityData(int id, string name, Vector2 position, Dictionary<string, object> values, int width, int height, Vector2[] nodes, Level level)
            => new EntityData {
                ID = id,
                Name = name,
                Position = position,
                Values = values,
                Width = width,
                Height = height,
                Nodes = nodes,
                Level = level.Session.LevelData
            };
    }
}
