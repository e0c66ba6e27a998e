using System ;
using System.ComponentModel ;
using System.Windows.Forms ;
using System.Reflection ;
using System.IO ;

namespace BitMap.Protocol
{
    /// <summary>
    /// Provides the necessary methods used by different protocol versions. Such ported methods
    /// are then called to retrieve all the data for the setting page.
    /// </summary>
    public class CommonSetting : MyCustomTypeDescriptor
    {
        public bool bNeedRefresh;

        #region Common Tools
        /// <summary>
        /// Reads a 4-byte entry from the stream
        /// </summary>
        /// <param name="br">A BinaryReader object from which to read</param>
        /// <returns>The 32-bit unsigned int read, formatted in little endian</returns>
        public UInt32 ReadUInt32(BinaryReader br)
        {
            // BinaryReader always reads little-endian, so the bytes 01 00 00 00 give 1 whatever
            // the host byte order is.
            return br.ReadUInt32();
        }

        /// <summary>
        /// Reads a 2-byte entry from the stream
        /// </summary>
        /// <param name="br">The BinaryReader object from which to read</param>
        /// <returns>The 16-bit signed int read, formatted in little endian</returns>
        public Int16 ReadInt16(BinaryReader br)
        {
            // Two bytes are taken as a signed little-endian value; FF FF reads as -1, not 65535.
            return br.ReadInt16();
        }

        /// <summary>
        /// Writes a 4-byte entry to the stream
        /// </summary>
        /// <param name="bw">The BinaryWriter object to which to write</param>
        /// <param name="data">The 32-bit unsigned int to write, in little endian</param>
        public void WriteUInt32(BinaryWriter bw, UInt32 data)
        {
            // Writes four bytes, lowest byte first, which matches what ReadUInt32 expects when
            // reading back.
            bw.Write(data);
        }

        /// <summary>
        /// Writes a 2-byte entry to the stream
        /// </summary>
        /// <param name="bw">The BinaryWriter object to which to write</param>
        /// <param name="data">The 16-bit signed int to write, in little endian</param>
        public void WriteInt16(BinaryWriter bw, Int16 data)
        {
            bw.Write(data);
        }

        #endregion

        #region  Common Attributes
        /// <summary>
        /// Provides a list of strings, where each item corresponds to the visible categories of the setting page
        /// </summary>
        [Browsable(false)]
        public string[] VisibleCategory
        {
            get
            {
                // The three trailing nulls keep the array at six entries, so callers that index by
                // category position still find a slot for each.
                string[] strCategory = {
                    " Basic Info".Trim(ConstSetting.TrimChar()),
                    "\xA0X$ Gas Compensation".Trim(ConstSetting.TrimChar()), 
                    "Default Sensor Value".Trim(ConstSetting.TrimChar()), 
                    null,
                    null,
                    null
                };

                return strCategory;
            }
        }

        /// <summary>
        /// Indicates if the command needed to refresh setting from devic 
        /// </summary>
        [Browsable(false)]
        public Boolean NeedRefresh
        {
            get
            {
                // Every subclass other than LarkMain shows this message on each read, and the flag
                // is still returned afterwards.
                if (!(this is LarkMain))
                    MessageBox.Show("Unsupported Version!");

                return bNeedRefresh;
            }


            set
            {
                bNeedRefresh = value;
            }
        }

        /// <summary>
        /// Get or set the Length of data files
        /// </summary>
        [Browsable(false)]
        public UInt16 FileLength { get; set; }
        #endregion


        /// <summary>
        /// Set read only property(overload)
        /// </summary>
        /// <param name="propertyName"></param>
        public void SetReadOnly(String propertyName)
        {
            SetPropertyReadOnly(this, propertyName, true);
        }

        /// <summary>
        /// Set all properties read only or not
        /// </summary>
        /// <param name="obj">the object</param>
        /// <param name="readOnly">read only or not</param>
        public static void SetReadOnly(Object obj, Boolean readOnly)
        {
            // Only DataBitmap instances are changed; for any other object this method does
            // nothing.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(obj);
            if (obj is DataBitmap)
            {
                foreach (PropertyDescriptor pd in props)
                {
                    // Properties hidden with Browsable(false) keep their current read-only state.
                    if (pd.IsBrowsable)
                    {
                        SetPropertyReadOnly(obj, pd.Name, readOnly);
                    }
                }
            }

        }


        #region Convert methods between string and value

        /// <summary>
        /// Converts temperature from ushort to string
        /// </summary>
        /// <param name="wTemp">value to convert</param>
        /// <returns>temperature as string</returns>
        public static string TempToString(ushort wTemp)
        {
            // 0xFFFF marks an unset temperature and shows as an empty cell.
            if(wTemp == 0xffff)
            {
                return "";
            }

            // The value is stored in tenths of a degree, offset by 100. For example, 1250 becomes
            // 125.0 - 100 = 25.0, and 0 becomes -100.0.
            return (wTemp / 10f - 100f).ToString("F1");
        }

        /// <summary>
        /// Converts temperature to ushort from string
        /// </summary>
        /// <param name="strTemp">string to convert</param>
        /// <returns>ushort as temperature</returns>
        public static ushort StringToTemp(string strTemp)
        {
            // An empty entry is stored as the unset marker, so it round-trips through TempToString
            // back to an empty cell.
            if (strTemp == "") { return 0xFFFF; }
            // float.Parse uses the current culture and throws on text that is not a number. For
            // example, "25.0" becomes (25 + 100) * 10 = 1250.
            float fTemp = (float.Parse(strTemp) + 100) * 10;
            // This rounds half away from zero before truncating, so 1249.6 becomes 1250. A result
            // outside 0..65535 wraps instead of being clamped.
            return (ushort)(fTemp + (fTemp > 0 ? 0.5 : (-0.5)));
        }

        /// <summary>
        /// Converts ASCII bytes to string
        /// </summary>
        /// <param name="byTemp">byte array to convert,should be ASCII</param>
        /// <returns>string editable</returns>
        public static string BytesToString(byte[] byTemp)
        {
            // Each byte maps straight to the char with the same code, so bytes above 0x7F become
            // Latin-1 characters and are not decoded as UTF-8.
            char[] temp = new char[byTemp.Length];
            for (int i = 0; i < byTemp.Length; i++)
                temp[i] = (char)(byTemp[i]);

            // Padding NULs and spaces are trimmed from both ends, so a field holding only zero
            // bytes becomes an empty string.
            return new string(temp, 0, temp.Length).Trim(new char[] { '\0', ' ' });
        }

        /// <summary>
        /// Converts data to string
        /// </summary>
        /// <param name="data">value to convert</param>
        /// <returns>string editable</returns>
        public static String MyToString(Object data)
        {
            // For each type, the all-ones value is the unset marker and shows as an empty cell.
            // Types not listed here also give an empty string.
            if (data is byte)
            {
                byte temp = (byte)data;
                if (temp == 0xFF)
                    return "";
                else
                    return temp.ToString();
            }
            else if (data is ushort)
            {
                ushort temp = (ushort)data;
                if (temp == 0xFFFF)
                    return "";
                else
                    return temp.ToString();
            }
            else if (data is uint)
            {
                uint temp = (uint)data;
                if (temp == 0xFFFFFFFF)
                    return "";
                else
                    return temp.ToString();
            }
            else if (data is float)
            {
                float temp = (float)data;
                // NaN is the float unset marker. The text uses the current culture's decimal
                // separator.
                if (Single.IsNaN(temp))
                    return "";
                else
                    return temp.ToString();
            }

            return "";
        }

        /// <summary>
        /// Converts data from string
        /// </summary>
        /// <param name="data">string to convert</param>
        /// <returns></returns>
        public static byte ToByte(String data)
        {
            // An empty entry becomes the byte unset marker 0xFF. Any other text goes to
            // byte.Parse, which throws on text out of range or not a number.
            if (data == "")
                return 0xFF;
            return byte.Parse(data);
        }

        /// <summary>
        /// Converts data from string
        /// </summary>
        /// <param name="data">string to convert</param>
        /// <returns></returns>
        public static ushort ToUshort(String data)
        {
            if (data == "")
                return 0xFFFF;
            return ushort.Parse(data);
        }

        /// <summary>
        /// Converts data from string
        /// </summary>
        /// <param name="data">string to convert</param>
        /// <returns></returns>
        public static uint ToUint(String data)
        {
            if (data == "")
                return 0xFFFFFFFF;
            // Throws FormatException or OverflowException on bad input; the caller must handle it.
            return uint.Parse(data);
        }

        /// <summary>
        /// Converts data from string
        /// </summary>
        /// <param name="data">string to convert</param>
        /// <returns></returns>
        public static float ToFloat(String data)
        {
            // Empty or unparsable text gives NaN, the float unset marker that MyToString shows as
            // empty text.
            Single result = 0;
            if (!Single.TryParse(data, out result))
                result = Single.NaN;
            return result;
        }
        #endregion

        #region Auxiliary Methods
        /// <summary>
        /// Set the browsable property attribute.
        /// </summary>
        /// <param name="obj">the object</param>
        /// <param name="propertyName">property name</param>
        /// <param name="visible">property browsable or not</param>
        public static void SetPropertyVisibility(Object obj, string propertyName, bool visible)
        {
            try
            {
                // Property descriptors from TypeDescriptor can share one attribute instance across
                // all objects of the type. Changing its field can therefore affect every instance,
                // not just obj.
                PropertyDescriptor pd = TypeDescriptor.GetProperties(obj)[propertyName];

                if (pd == null)
                    return;

                AttributeCollection attrCollection = pd.Attributes;
                Type type = typeof(BrowsableAttribute);
                // This writes into a private field of the framework attribute by reflection. If
                // the field is not found on the running framework, the call quietly does nothing.
                FieldInfo field = type.GetField("browsable", BindingFlags.NonPublic | BindingFlags.Instance);
                if (attrCollection != null && field != null)
                    field.SetValue(attrCollection[type], visible);
            }
            catch (Exception ex)
            {
                // Any reflection failure only shows the message; the property stays as it was.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Set read only property
        /// </summary>
        /// <param name="obj">the object</param>
        /// <param name="propertyName">property name</param>
        /// <param name="readOnly">attribute ReadOnly or not</param>
        public static void SetPropertyReadOnly(Object obj, string propertyName, bool readOnly)
        {
            try
            {
                PropertyDescriptor pd = TypeDescriptor.GetProperties(obj)[propertyName];
                if (pd == null)
                    return;

                AttributeCollection attrCollection = pd.Attributes;
                Type type = typeof(ReadOnlyAttribute);

                // Like SetPropertyVisibility, this changes a shared attribute instance through its
                // private field, so the change can reach other objects of the same type.
                FieldInfo field = type.GetField("isReadOnly",
                  BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance);
                if (attrCollection != null && field != null)
                    field.SetValue(attrCollection[type], readOnly);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Get propertie descriptor by its property name
        /// </summary>
        /// <param name="obj">operation object</param>
        /// <param name="propertyName">property name </param>
        /// <returns>the property descriptor</returns>
        public static PropertyDescriptor GetPropertyDescriptor(Object obj, string propertyName)
        {
            try
            {
                // An unknown name returns null from the collection indexer and does not throw, so
                // callers must check for null.
                return TypeDescriptor.GetProperties(obj)[propertyName];
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Set the width of the left displays in the property grid
        /// </summary>
        /// <param name="obj">the obj to set</param>
        /// <param name="width">the width of the column</param>
        public static void SetColumnWidth(object obj, int width)
        {
            try
            {
                Type type = obj.GetType();
                // Only an exact PropertyGrid works; a subclass of it is ignored.
                if (type != typeof(PropertyGrid)) return;
                // This relies on private PropertyGrid members. Any failure, including a null
                // field, is swallowed by the empty catch, and the splitter stays where it was.
                FieldInfo fi = type.GetField("gridView", BindingFlags.Instance | BindingFlags.NonPublic);
                Object gridView = fi.GetValue(obj);

                MethodInfo mi = gridView.GetType().GetMethod("MoveSplitterTo", BindingFlags.NonPublic | BindingFlags.Instance);
                mi.Invoke(gridView, new object[] { width });
            }
            catch
            {

            }
        }

        /// <summary>
        /// This method is used to retrieve the property name.
        /// </summary>
        /// <param name="obj">The object to retrieve from.</param>
        /// <param name="propertyDisplayName">The property display name, i.e. attribute DisplayName value</param>
        /// <returns>The property name, NULL if property not found</returns>
        public static string GetPropertyName(object obj, string propertyDisplayName)
        {
            PropertyDescriptorCollection props =
                TypeDescriptor.GetProperties(obj);

            foreach (PropertyDescriptor pd in props)
            {
                // The first property whose display name matches wins, so duplicate display names
                // hide the later ones.
                if (pd.DisplayName == propertyDisplayName)
                    return pd.Name;
            }
            // Returns null when no property matches.
            return null;
        }
        #endregion
    }
}
