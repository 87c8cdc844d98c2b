// Stands in for the game with ScriptHookVDotNet: the world's blips, entities and markers, and its vectors.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using GTA.Math;

namespace GTA
{
    public enum BlipSprite
    {
        DollarSign,
        Trash
    }

    public enum BlipColor
    {
        Green,
        Yellow
    }

    public enum MarkerType
    {
        VerticalCylinder
    }

    public class Blip
    {
        public Vector3 Position { get; internal set; }
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public string Name { get; set; }
        public bool IsShortRange { get; set; }
        public bool ShowRoute { get; set; }

        public bool Exists()
        {
            return World.Blips.Contains(this);
        }

        public void Delete()
        {
            World.Blips.Remove(this);
        }
    }

    public static class World
    {
        public static readonly List<Blip> Blips = new List<Blip>();
        public static readonly List<Entity> Entities = new List<Entity>();

        public static Blip CreateBlip(Vector3 position)
        {
            Blip blip = new Blip { Position = position };
            Blips.Add(blip);
            return blip;
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            // The model and both flags are ignored and a prop always results, while
            // ScriptHookVDotNet spawns the given model and can return null when it fails to load.
            Prop prop = new Prop { Position = position };
            Entities.Add(prop);
            return prop;
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading)
        {
            Vehicle vehicle = new Vehicle { Model = model, Position = position, Heading = heading };
            Entities.Add(vehicle);
            return vehicle;
        }

        public static void DrawMarker(MarkerType type, Vector3 position, Vector3 direction, Vector3 rotation, Vector3 scale, Color color)
        {
            // Only the position is kept, in Host.Markers, while the game draws the marker for one
            // frame with its type, size and color.
            Host.Markers.Add(position);
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);

        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public float DistanceTo(Vector3 position)
        {
            Vector3 d = this - position;
            return (float)System.Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1:0.##} {2:0.##}", X, Y, Z);
        }
    }
}
