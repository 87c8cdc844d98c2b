// Stands in for the game with ScriptHookVDotNet: native calls, the notification feed and help text.
using System;

namespace GTA.Native
{
    public enum Hash
    {
        GET_CLOCK_DAY_OF_MONTH,
        GET_PED_BONE_INDEX,
        ATTACH_ENTITY_TO_ENTITY,
        SET_POLICE_IGNORE_PLAYER
    }

    public class InputArgument
    {
        private InputArgument()
        {
        }

        public static implicit operator InputArgument(int value) => new InputArgument();
        public static implicit operator InputArgument(float value) => new InputArgument();
        public static implicit operator InputArgument(bool value) => new InputArgument();
    }

    /// <summary>
    /// Only the clock is read back; the bone, attach and police calls take effect on nothing here.
    /// </summary>
    public static class Function
    {
        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = hash == Hash.GET_CLOCK_DAY_OF_MONTH ? Host.Clock.Day : 0;
            return (T)Convert.ChangeType(result, typeof(T));
        }

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static void PostTicker(string message, bool isImportant, bool cacheMessage)
        {
            Host.Tickers.Add(message);
            Console.WriteLine("[ticker] " + message);
        }
    }

    public static class Screen
    {
        public static void ShowHelpTextThisFrame(string text)
        {
            Host.HelpText = text;
        }
    }
}
