// Stands in for the game with ScriptHookVDotNet: the player, the controls and the entities of the world.
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public enum Control
    {
        Context,
        FrontendUp,
        FrontendDown,
        FrontendLeft,
        FrontendRight,
        FrontendAccept,
        FrontendCancel
    }

    public enum VehicleSeat
    {
        Driver
    }

    public static class Game
    {
        internal static readonly HashSet<Control> JustPressed = new HashSet<Control>();

        public static Player Player { get; internal set; }

        public static bool IsControlJustPressed(Control control)
        {
            return JustPressed.Contains(control);
        }
    }

    public class Player
    {
        /// <summary>
        /// The player's index: 0, the only player.
        /// </summary>
        public int Handle => 0;
        public int Money { get; set; }
        public Ped Character { get; } = new Ped();
        public Wanted Wanted { get; } = new Wanted();
    }

    public class Wanted
    {
        private int pendingLevel;

        public int WantedLevel { get; private set; }

        /// <summary>
        /// The permanent flag is ignored here, while ScriptHookVDotNet passes it on to the game's
        /// wanted-level native.
        /// </summary>
        public void SetWantedLevel(int level, bool permanent)
        {
            pendingLevel = level;
        }

        public void ApplyWantedLevelChangeNow(bool respectCops)
        {
            WantedLevel = pendingLevel;
        }
    }

    public class Model
    {
        public Model(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsInCdImage => !string.IsNullOrEmpty(Name);
        public bool IsValid => IsInCdImage;
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Marks the model loaded at once and returns nothing, unlike ScriptHookVDotNet, where
        /// Request waits up to the timeout and returns whether the model loaded.
        /// </summary>
        public void Request(int timeout)
        {
            IsLoaded = IsValid;
        }

        public void MarkAsNoLongerNeeded()
        {
        }
    }

    public abstract class Entity
    {
        private static int lastHandle;

        public int Handle { get; } = ++lastHandle;
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
        public bool IsPositionFrozen { get; set; }

        public bool Exists()
        {
            return World.Entities.Contains(this);
        }

        public void Delete()
        {
            World.Entities.Remove(this);
        }

        public void MarkAsNoLongerNeeded()
        {
        }

        /// <summary>
        /// The offset is right, forward and up from the entity, turned by its heading.
        /// </summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            double angle = Heading * System.Math.PI / 180.0;
            float sin = (float)System.Math.Sin(angle), cos = (float)System.Math.Cos(angle);
            return new Vector3(Position.X + offset.X * cos - offset.Y * sin, Position.Y + offset.X * sin + offset.Y * cos, Position.Z + offset.Z);
        }
    }

    public class Ped : Entity
    {
        public Vehicle CurrentVehicle { get; internal set; }

        /// <summary>
        /// The seat is ignored and the ped only takes the vehicle's position, while
        /// ScriptHookVDotNet puts the ped into that seat.
        /// </summary>
        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            Position = vehicle.Position;
            CurrentVehicle = vehicle;
        }
    }

    public class Vehicle : Entity
    {
        public Model Model { get; internal set; }
    }

    public class Prop : Entity
    {
    }
}
