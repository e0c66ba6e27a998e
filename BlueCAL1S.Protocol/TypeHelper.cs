/*
 * Static helpers for the protocol layer: code-to-name tables for sensor type, gas and unit, byte
 * copies bounded by their buffers, and writers that put ASCII digits or text followed by '/' into
 * a buffer. It also covers hex and character dumps, byte reversal, and reflection that detaches
 * every handler of a named event.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

using BitMap.Protocol;

namespace BlueCAL1S.Protocol
{
    public static class TypeHelper
    {
        #region Sensor tables
        /// <summary>
        /// Sensor classes by their code
        /// </summary>
        public static Dictionary<byte, string> SensorTypeDict = new Dictionary<byte, string>
        {
            { 1, "Infrared" },
            { 2, "Electrochemical" },
            { 3, "Catalytic" },
            { 4, "Photoionization" }
        };

        /// <summary>
        /// Gases by their sub id: the shown name first, then the full name
        /// </summary>
        public static Dictionary<int, string[]> SensorSubIdDict = new Dictionary<int, string[]>
        {
            { 1, new string[] { "CH4", "Methane" } },
            { 2, new string[] { "CO2", "Carbon Dioxide" } },
            { 3, new string[] { "C3H8", "Propane" } },
            { 4, new string[] { "CO", "Carbon Monoxide" } }
        };

        /// <summary>
        /// Reading units by their code
        /// </summary>
        public static Dictionary<byte, string> ReadingUnitDict = new Dictionary<byte, string>
        {
            { 1, "ppm" },
            { 2, "%VOL" },
            { 3, "%LEL" }
        };

        /// <summary>
        /// Text of a date's ASCII bytes (YYYYMMDD), with padding NULs and spaces trimmed
        /// </summary>
        public static string ConvertToString(byte[] bytes)
        {
            return CommonSetting.BytesToString(bytes);
        }
        #endregion

        public static void Copy(byte[] source, byte[] destination, int index)
        {
            // Nothing is copied when index is at or past the last byte; otherwise copying stops at
            // whichever array ends first, e.g. an 8-byte destination at index 5 takes 3 bytes of a
            // 5-byte source.
            if (index >= destination.Length - 1) return;
            for (int i = 0; (i < source.Length) && (index + i < destination.Length); i++)
                destination[index + i] = source[i];
        }

        public static void Copy(byte[] source, byte[] destination, int sindex, int length)
        {
            // Copies to the start of destination; a range that would overrun either array copies
            // nothing.
            if ((length + sindex > source.Length) || (length > destination.Length)) return;
            for (int i = 0; i < length; i++)
                destination[i] = source[sindex + i];
        }

        /// <summary>
        /// Digits come out least significant first and are then swapped into order. For example,
        /// 305 writes '5','0','3', reverses them to "305", puts '/' at index+3 and returns index+3,
        /// the slash's position. For 0 no digit is written, only the slash at index. The buffer
        /// needs room for the digits plus one.
        /// </summary>
        public static int Copy2F(int source, byte[] destination, int index)
        {
            int iTemp = source;
            int digit = 0, n = 0;
            while (iTemp != 0)
            {
                digit = iTemp % 10;
                iTemp = iTemp / 10;
                destination[index + n] = (byte)('0' + digit);
                n++;
            }

            for (int i = 0; i < n / 2; i++)
                Exchange(destination, index + i, index + n - 1 - i);
            destination[index + n] = (byte)'/';
            return index + n;
        }

        public static void Copy2F(string source, byte[] destination, int index)
        {
            Copy(Encoding.ASCII.GetBytes(source), destination, index);
            // The slash goes right after the text, at index plus its length, since ASCII uses one
            // byte per character.
            destination[index + source.Length] = (byte)'/';
        }

        public static string UInt16ToBinString(UInt16 data)
        {
            // Gives the decimal text, e.g. 5 becomes "5".
            return string.Format("{0}", data);
        }

        private static void Exchange(byte[] destination, int index1, int index2)
        {
            byte temp = destination[index1];
            destination[index1] = destination[index2];
            destination[index2] = temp;
        }

        /// <summary>
        /// Handlers are read from the object's delegate field named like the event and removed one
        /// by one through the event of T; when there is no such field or no handler, nothing is
        /// done.
        /// </summary>
        public static void RemoveEventDelegation<T>(T c, string eventName)
        {
            Delegate[] delegates = GetObjectEventList(c, eventName);
            if ((delegates == null) || (delegates.Length == 0))
                return;
            foreach (Delegate d in delegates)
            {
                typeof(T).GetEvent(eventName).RemoveEventHandler(c, d);
            }
        }

        public static Delegate[] GetObjectEventList(object p_object, string p_eventName)
        {
            // Private fields are found only on the object's runtime type itself, not on its base
            // classes.
            FieldInfo fieldInfo = p_object.GetType().GetField(
                p_eventName, BindingFlags.Static |
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fieldInfo == null)
                return null;
            Delegate eventDelegate = fieldInfo.GetValue(p_object) as Delegate;
            if (eventDelegate != null)
                return eventDelegate.GetInvocationList();
            return null;
        }

        public static string ShowHexString(byte[] bytes)
        {
            string s = string.Empty;

            for (int i = 0; i < bytes.Length; i++)
            {
                // X0 adds no padding, so 0x0A becomes "A" and 0xFF becomes "FF"; the trailing
                // space is trimmed afterwards.
                s += string.Format("{0:X0} ", bytes[i]);
            }
            s = s.Trim();

            return s;
        }

        public static string ShowIntegerString(byte[] bytes)
        {
            string s = string.Empty;

            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes one ASCII character, e.g. 0x31, 0x32 give "12"; bytes above
                // 0x7F come out as '?'.
                s += string.Format("{0}",  Encoding.ASCII.GetString(bytes,i,1));
            }

            return s;
        }

        public static byte[] ReverseBytes(byte[] bytes)
        {
            // Returns a new array and leaves the input unchanged.
            byte[] bts = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                bts[i] = bytes[bytes.Length - i - 1];
            return bts;
        }
    }
}
