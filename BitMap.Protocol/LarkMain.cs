/*
 * Decodes one fixed binary record of a gas sensor into read-only values for a WinForms property
 * grid, and supplies the drop-down converters and a gas compensation table type that the grid
 * uses. LarkMain.Serialize fills private byte arrays from a stream, and each property getter
 * decodes its array on demand, so the properties show meaningful values only after a read.
 * Multi-byte values are treated as big-endian: the bytes are formatted as hex text and parsed back
 * as one number. Table4Gas keeps row and column counts within an item limit and copies cell data
 * between a fixed backing array and a sized working array, with Table4GasConverter showing its
 * size as a one-line summary.
 */
using System;
using System.Collections;
using System.Collections.Generic ;
using System.ComponentModel ;
using System.Windows.Forms ;
using System.IO;
using System.Drawing.Design;

using BlueCAL1S.Protocol;

namespace BitMap.Protocol
{
    /// <summary>
    /// All properties here only have getters, so nothing written in the grid reaches the byte
    /// arrays; Serialize with FileAccess.Read is their only source.
    /// </summary>
    public class LarkMain : CommonSetting
    {
        #region Lark Specific Member Variables
        /// <summary>
        /// Map Version
        /// </summary>
        private byte[]
            byMapVersion = new byte[2];
        /// <summary>
        /// Sensor type & Concentration
        /// </summary>
        private byte[]
            bySensorID = new byte[2];
        /// <summary>
        /// Sensor SubID
        /// </summary>
        private byte[]
            bySensorSubID = new byte[4];
        /// <summary>
        /// Gas Name
        /// </summary>
        private byte[]
            byGasName = new byte[10];
        /// <summary>
        /// Serial Number
        /// </summary>
        private byte[]
            bySerialNumber = new byte[12];
        /// <summary>
        /// Production date
        /// </summary>
        private byte[]
            byProduceDate = new byte[8];
        /// <summary>
        /// Warranty expiring date
        /// </summary>
        private byte[]
            byWarrantyDate = new byte[8];
        /// <summary>
        /// Reading units code
        /// </summary>
        private byte[]
            byReadingUnitCode = new byte[2];
        /// <summary>
        /// Reading units name
        /// </summary>
        private byte[]
            byReadingUnitName = new byte[6];
        /// <summary>
        /// Show range 1
        /// </summary>
        private byte[]
            byRange1 = new byte[4];
        /// <summary>
        /// Show range 2
        /// </summary>
        private byte[]
            byRange2 = new byte[4];
        /// <summary>
        /// Alarm limit 1
        /// </summary>
        private byte[]
            byAlarmLimit1 = new byte[4];
        /// <summary>
        /// Alarm limit 2
        /// </summary>
        private byte[]
            byAlarmLimit2 = new byte[4];
        /// <summary>
        /// Drift limit
        /// </summary>
        private byte[]
            byDriftLimit = new byte[4];
        /// <summary>
        /// Lowest acceptable calibration gas value
        /// </summary>
        private byte[]
            byMinCalibrationValue = new byte[4];


        /// <summary>
        /// Constructor for Lark
        /// </summary>
        /// <param name="bReadFromFile"></param>
        public LarkMain(bool bReadFromFile)
        {
        }

        
        #endregion


        #region Lark Specific Attributes
        /// <summary>
        /// Determines if the LARK device is using Modbus
        /// </summary>
        [Browsable(false)]
        public Boolean IsModbusDevice { get; set; }
        /// <summary>
        /// Char
        /// </summary>
        [Category(" Basic Info")]
        [DisplayName("Map Version")]
        [Description("A, B, C, D ")]
        [Browsable(true)]
        [ReadOnly(true)]
        public char MapVersion
        {
            // Decodes the two map-version bytes as one big-endian number and maps 1 to 'A', 2 to
            // 'B' and so on.
            get
            {
                // Bytes {0x00, 0x02} format to "0002", which parses as hex to 2.
                int newNumber = int.Parse(
                    String.Format("{0:X2}{1:X2}", byMapVersion[0], byMapVersion[1]),
                    System.Globalization.NumberStyles.HexNumber);

                // With 2 from the example above, 'A' + 2 - 1 gives 'B'.
                return ((char)('A' + newNumber - 1));
            }
            
        }
        /// <summary>
        /// string
        /// </summary>
        [Category(" Basic Info")]
        [TypeConverter(typeof(SensorIDConverter))]
        [Description("Sensor Classification. Defined in document S00-0000-002")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Sensor Type")]
        public string SensorType
        {
            get
            {
                // Joins the two ID bytes big-endian, so {0x01, 0x0A} gives "010A", which is 266.
                int key = int.Parse(
                    String.Format("{0:X2}{1:X2}", bySensorID[0], bySensorID[1]),
                    System.Globalization.NumberStyles.HexNumber);

                // The dictionary keys are bytes, so a key above 255 built from the two bytes
                // cannot match any entry and ends at the empty result below.
                foreach (KeyValuePair<byte, string> item in TypeHelper.SensorTypeDict)
                {
                    if (item.Key == key) { return item.Value; }
                }
                // An empty string stands for a sensor ID that has no dictionary entry.
                return "";
            }

            
        }
        /// <summary>
        /// string
        /// </summary>
        [Category(" Basic Info")]
        [TypeConverter(typeof(SensorSubIDConverter))]
        [Description("Gas Classification. Defined in document S00-0000-002")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Gas SubID")]
        public string SensorSubType
        {
            get
            {
                // Builds a 32-bit key from four bytes, first byte most significant: {0x00, 0x00,
                // 0x01, 0x02} gives 258; int.Parse throws an OverflowException when the first byte
                // is 0x80 or higher.
                int key = int.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    bySensorSubID[0], bySensorSubID[1], bySensorSubID[2], bySensorSubID[3]),
                    System.Globalization.NumberStyles.HexNumber);

                foreach (KeyValuePair<int, string[]> item in TypeHelper.SensorSubIdDict)
                {
                    // Each sub-ID entry carries an array of strings, and only its first item is
                    // shown.
                    if (item.Key == key) { return item.Value[0]; }
                }

                return "";
            }
        }
        /// <summary>
        /// ulong
        /// </summary>
        [Browsable(true)]
        [Category(" Basic Info")]
        [DisplayName("Serial Number")]
        [Description("1st No. is hardware version. " +
            "\n" + "2nd and 3rd No. are firmware version. " +
            "\n" + "4th-7th No. are product model series number. " +
            "\n" + "8th-12th No. are running water No. " +
            "\n" + "13th to 16th No. are YYMM.")]
        public string SensorSN
        {
            get
            {
                // Each of the 12 serial bytes becomes one char, and BytesToString trims NUL and
                // space characters from both ends, so a zero-padded field shows without padding.
                return BytesToString(this.bySerialNumber);
            }
           
        }

        /// <summary>
        /// DateTime 
        /// </summary>
        [Editor(typeof(MyDateTimeEditor), typeof(UITypeEditor))]
        [Category(" Basic Info")]
        [Description("YYYYMMDD.")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Produce Date")]
        public string ProduceDate
        {
            get { return TypeHelper.ConvertToString(this.byProduceDate); }
        }
        /// <summary>
        /// DateTime 
        /// </summary>
        [Editor(typeof(MyDateTimeEditor), typeof(UITypeEditor))]
        [Category(" Basic Info")]
        [Description("YYYYMMDD.")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Warranty Expire Date")]
        public string WarrantyDate
        {
            get { return TypeHelper.ConvertToString(byWarrantyDate); }
        }
        /// <summary>
        /// string
        /// </summary>
        [Category(" Basic Info")]
        [DisplayName("Unit Code")]
        [Description("Defined in document S00-0000-003")]
        [TypeConverter(typeof(UnitCodeConverter))]
        [Browsable(true)]
        [ReadOnly(true)]
        public string UnitCode
        {
            get
            {
                // Same two-byte big-endian key as SensorType, looked up in the reading-unit
                // dictionary instead.
                int key = int.Parse(
                    String.Format("{0:X2}{1:X2}", byReadingUnitCode[0], byReadingUnitCode[1]),
                    System.Globalization.NumberStyles.HexNumber);

                // As with SensorType, the byte-keyed dictionary can only match codes 0 to 255.
                foreach (KeyValuePair<byte, string> item in TypeHelper.ReadingUnitDict)
                {
                    if (item.Key == key) { return item.Value; }
                }

                return "";
            }

            
        }

        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Range1")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Range1")]
        public uint Range1
        {
            get 
            {
                // Reads the four bytes as a big-endian unsigned value: {0x00, 0x00, 0x01, 0xF4}
                // formats to "000001F4", which is 500; uint.Parse with HexNumber covers the full 0
                // to 0xFFFFFFFF range, so this cannot overflow.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byRange1[0], byRange1[1], byRange1[2], byRange1[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Range2")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Range2")]
        public uint Range2
        {
            get 
            {
                // Same four-byte big-endian decoding as Range1.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byRange2[0], byRange2[1], byRange2[2], byRange2[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
        }
        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Alarm Limit1")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Alarm Limit1")]
        public uint AlarmLimit1
        {
            get 
            {
                // Same four-byte big-endian decoding as Range1, applied to the first alarm limit
                // bytes.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byAlarmLimit1[0], byAlarmLimit1[1], byAlarmLimit1[2], byAlarmLimit1[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
        }
        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Alarm Limit2")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Alarm Limit2")]
        public uint AlarmLimit2
        {
            get 
            {
                // Same four-byte big-endian decoding as Range1, applied to the second alarm limit
                // bytes.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byAlarmLimit2[0], byAlarmLimit2[1], byAlarmLimit2[2], byAlarmLimit2[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
        }
        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Drift Limit")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Drift Limit")]
        public uint DriftLimit
        {
            get 
            {
                // Same four-byte big-endian decoding as Range1, applied to the drift limit bytes.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byDriftLimit[0], byDriftLimit[1], byDriftLimit[2], byDriftLimit[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
        }
        /// <summary>
        /// uint
        /// </summary>
        [Category(" Basic Info")]
        [Description("Minimum Calibration Value")]
        [Browsable(true)]
        [ReadOnly(true)]
        [DisplayName("Minimum Calibration Value")]
        public uint MinCalibrationValue
        {
            get 
            {
                // Same four-byte big-endian decoding as Range1, applied to the minimum calibration
                // bytes.
                return uint.Parse(
                    String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    byMinCalibrationValue[0], byMinCalibrationValue[1], byMinCalibrationValue[2], byMinCalibrationValue[3]),
                    System.Globalization.NumberStyles.HexNumber);
            }
            
        }
        #endregion



        #region methods
        /// <summary>
        /// Override the GetProperties method in MyCustomTypeDescriptor for LARK main sensor
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Gives the display order in the grid; a property renamed in the class must also be
            // renamed here, or it loses its place in this order.
            string[] orderByProperty = {
                                            "MapVersion",
                                            "SensorType", 
                                            "SensorSubType",
                                            "SensorSN", 
                                            "ProduceDate", 
                                            "WarrantyDate", 
                                            "UnitCode", 
                                            "Range1", 
                                            "Range2",
                                            "AlarmLimit1", 
                                            "AlarmLimit2", 
                                            "DriftLimit", 
                                            "MinCalibrationValue"
                                        };
            // PropertyDescriptorCollection.Sort puts the named properties first in the listed
            // order and sorts any others alphabetically after them; the attributes filter lets the
            // grid hide non-browsable members such as IsModbusDevice.
            return TypeDescriptor.GetProperties(this.GetType(), attributes).Sort(orderByProperty);
        }
        #endregion

        #region Serializers
        /// <summary>
        /// Serializer for LARK type.
        /// </summary>
        /// <param name="stream">stream to read</param>
        /// <param name="access">reader or writer</param>
        public void Serialize(Stream stream, FileAccess access)
        {
            // Only reading is handled; any other FileAccess value leaves every field unchanged.
            if (access == FileAccess.Read)
            {
                // The reader is not disposed, so the caller's stream stays open and positioned
                // just after the record.
                BinaryReader br = new BinaryReader(stream);
                // The reads below must stay in this order and at these array lengths, because
                // together they define the record layout of 2+2+4+10+12+8+8+2+6+4×6 = 78 bytes.
                br.Read(byMapVersion, 0, byMapVersion.Length);
                br.Read(bySensorID, 0, bySensorID.Length);
                br.Read(bySensorSubID, 0, bySensorSubID.Length);
                // The gas name bytes are read only to keep the following fields at their offsets;
                // no property decodes them.
                br.Read(byGasName, 0, byGasName.Length);
                br.Read(bySerialNumber, 0, bySerialNumber.Length);
                br.Read(byProduceDate, 0, byProduceDate.Length);
                br.Read(byWarrantyDate, 0, byWarrantyDate.Length);
                br.Read(byReadingUnitCode, 0, byReadingUnitCode.Length);
                // The unit name bytes are read only to keep the offsets of the range and limit
                // fields.
                br.Read(byReadingUnitName, 0, byReadingUnitName.Length);
                br.Read(byRange1, 0, byRange1.Length);
                br.Read(byRange2, 0, byRange2.Length);
                br.Read(byAlarmLimit1, 0, byAlarmLimit1.Length);
                br.Read(byAlarmLimit2, 0, byAlarmLimit2.Length);
                br.Read(byDriftLimit, 0, byDriftLimit.Length);
                // The return value of each Read is not checked, so on a short stream the bytes
                // that were not filled keep their earlier contents.
                br.Read(byMinCalibrationValue, 0, byMinCalibrationValue.Length);
            }
        }
        #endregion 

    }

    #region Sensor Name Converter
    /// <summary>
    /// Sensor name converters to DataGrid
    /// </summary>
    public class SensorNameConverter : StringConverter
    {
        /// <summary>
        /// indicates the standard values supported
        /// </summary>
        /// <param name="context">IType context</param>
        /// <returns>boolean</returns>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // true means show a combobox
            return true;
        }


        /// <summary>
        /// Override the GetStandardValues, this method determines which standard values 
        /// will be included .i.e. different versions of the LARK
        /// </summary>
        /// <param name="context">IType context</param>
        /// <returns>dropdown entries</returns>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // A SortedList keyed by the sensor byte lists the names in ascending code order,
            // whatever order the dictionary enumerates in.
            SortedList sl = new SortedList();
            foreach (KeyValuePair<byte, string> item in TypeHelper.SensorTypeDict)
            {
                sl.Add(item.Key, item.Value);
            }

            // Only the names are offered; the grid stores the chosen name text, not its code.
            return new StandardValuesCollection(sl.Values);
        }

        /// <summary>
        /// indicates if the entries can be edited
        /// </summary>
        /// <param name="context">IType context</param>
        /// <returns>boolean</returns>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // true means combobox only editor, you can't input your own
            // false means editor style is Ambo style, you can input your own or select the one in list
            return true;
        }
    }

    /// <summary>
    /// Sensor ID converters to DataGrid
    /// </summary>
    public class SensorIDConverter : StringConverter
    {
        /// <summary>
        /// Returning true makes the property grid offer a drop-down for the property.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // true means show a combobox
            return true;
        }


        /// <summary>
        /// Builds the same code-ordered list of sensor names as SensorNameConverter, for the Sensor
        /// Type property.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Keys come from a dictionary, so SortedList.Add never meets a duplicate here.
            SortedList sl = new SortedList();
            foreach (KeyValuePair<byte, string> item in TypeHelper.SensorTypeDict)
            {
                sl.Add(item.Key, item.Value);
            }

            return new StandardValuesCollection(sl.Values);
        }

        /// <summary>
        /// Returning true limits the entry to the listed values, so no free text can be typed.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // true means combobox only editor, you can't input your own
            // false means editor style is Ambo style, you can input your own or select the one in list
            return true;
        }
    }

    /// <summary>
    /// Sensor SubID for Sensor Name entry
    /// </summary>
    public class SensorSubIDConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // true means show a combobox
            return true;
        }


        /// <summary>
        /// Lists the first name of each sub-ID entry, ordered by its integer key.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            SortedList sl = new SortedList();
            foreach (KeyValuePair<int, string[]> item in TypeHelper.SensorSubIdDict)
            {
                // Only item 0 is used, matching what SensorSubType returns for a key.
                sl.Add(item.Key, item.Value[0]);
            }

            return new StandardValuesCollection(sl.Values);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // true means combobox only editor, you can't input your own
            // false means editor style is Ambo style, you can input your own or select the one in list
            return true;
        }
    }

    #endregion

    #region Unit Converter for reading units
    /// <summary>
    /// Unit converter for reading units
    /// </summary>
    public class UnitCodeConverter : StringConverter
    {
        /// <summary>
        /// Returning true makes the property grid offer a drop-down of unit names.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // true means show a combobox
            return true;
        }


        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Unlike the other converters, the unit names are not re-sorted and keep the
            // dictionary's own enumeration order.
            return new StandardValuesCollection(TypeHelper.ReadingUnitDict.Values);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // true means combobox only editor, you can't input your own
            // false means editor style is Ambo style, you can input your own or select the one in list
            return true;
        }
    }
    #endregion

    #region Divide Factor converter
    /// <summary>
    /// Maps divide-factor bytes 0 to 3 to and from their text forms, using 0xFF and the empty
    /// string for anything else, in the same way CommonSetting treats unset bytes.
    /// </summary>
    public class DivideFactorConverter : StringConverter
    {

        public static string ConvertTo(byte byDF)
        {
            try
            {
                SortedList list = new SortedList();
                // Keys and values are identical strings, so a lookup by either returns the same
                // text.
                list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
                // Byte 2 formats as "2", found at index 2; byte 5 is missing and gives -1.
                int index = list.IndexOfKey(byDF.ToString());

                // GetByIndex(-1) throws ArgumentOutOfRangeException, which the catch turns into an
                // empty string.
                return list.GetByIndex(index).ToString();
            }
            catch
            {
                return "";
            }
        }

        public static byte ConvertTo(string strDF)
        {
            try
            {
                SortedList list = new SortedList();
                list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
                // Looks the text up among the values, so only "0" to "3" match exactly; " 2" or
                // "02" give -1.
                int index = list.IndexOfValue(strDF);

                // A missing value makes GetKey(-1) throw, and the catch returns 0xFF.
                return byte.Parse(list.GetKey(index).ToString());
            }
            catch
            {
                // 0xFF matches the byte unset marker that CommonSetting.ToByte and MyToString use.
                return 0xFF;
            }
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Offers exactly the four choices that the two ConvertTo methods accept.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            SortedList list = new SortedList();
            list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
            return new StandardValuesCollection(list.Values);
        }

        /// <summary>
        /// Returning true means only the listed values can be chosen, so the grid never passes text
        /// that ConvertTo(string) would map to 0xFF.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

    }
    #endregion

    #region Decimal point converter
    /// <summary>
    /// Works the same way as DivideFactorConverter, for decimal-point bytes 0 to 3.
    /// </summary>
    public class DecimalPointConverter : StringConverter
    {
        public static string ConvertTo(byte byDP)
        {
            try
            {
                SortedList list = new SortedList();
                list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
                // Byte 1 gives index 1 and "1"; any byte above 3 gives -1 and, through the catch,
                // an empty string.
                int index = list.IndexOfKey(byDP.ToString());

                return list.GetByIndex(index).ToString();
            }
            catch
            {
                return "";
            }
        }

        public static byte ConvertTo(string strDP)
        {
            try
            {
                SortedList list = new SortedList();
                list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
                // Text outside "0" to "3" gives -1, which makes GetKey throw and return 0xFF.
                int index = list.IndexOfValue(strDP);

                return byte.Parse(list.GetKey(index).ToString());
            }
            catch
            {
                return 0xFF;
            }
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            SortedList list = new SortedList();
            // Keeps the drop-down choices equal to the values the converters accept.
            list.Add("0", "0"); list.Add("1", "1"); list.Add("2", "2"); list.Add("3", "3");
            return new StandardValuesCollection(list.Values);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

    }
    #endregion



    #region class LarkTable4Gas

    /// <summary>
    /// Gas compensation table shown in the setting page.
    /// </summary>
    [TypeConverter(typeof(Table4GasConverter))]
    public class Table4Gas : MyCustomTypeDescriptor
    {
        /// <summary>
        /// Backing store for the cells; Table copies the first wRow*wColumn entries in and out of
        /// it, so that product must stay within its 700 entries.
        /// </summary>
        public int[] iTableData = new int[700];
        /// <summary>
        /// Column count, with 0xFFFF meaning unset, so that TableColumn shows it as empty text.
        /// </summary>
        public ushort wColumn ;
        /// <summary>
        /// Row count, using the same 0xFFFF unset marker as wColumn.
        /// </summary>
        public ushort wRow ;

        /// <summary>
        /// Working array sized to wRow*wColumn and handed to the grid; it is null when the size is
        /// unset or too large, and TypeChanged then marks Table read-only.
        /// </summary>
        private int[] iTempData ;
        /// <summary>
        /// Upper limit on wRow*wColumn, used by both size setters to cut the other dimension down.
        /// </summary>
        private ushort wItemNums = 175;
        /// <summary>
        /// Set by every size or data change and read through NeedRefresh, which reapplies the
        /// read-only flags while it is true.
        /// </summary>
        private bool bNeedRefresh;



        /// <summary>
        /// Constructor to initialize IsReadOnly,IsSigned,IsEditable
        /// </summary>
        public Table4Gas()
        {
            // Leaves the row and column properties editable once TypeChanged runs.
            IsReadOnly = false;
            IsSigned = false;
            IsEditable = true;
        }

        /// <summary>
        /// Display rows and cols
        /// </summary>
        /// <returns></returns>
        public string Display()
        {
            // Both counts start at 0, so a new table shows " 0 Rows *  0 Columns".
            string tempCol = "" + wColumn;
            string tempRow = "" + wRow;

            // Pads each count on the left to two characters: 8 rows and 20 columns give " 8 Rows *
            // 20 Columns"; larger counts such as 65535 are not shortened.
            while (tempCol.Length < 2) { tempCol = " " + tempCol; }
            while (tempRow.Length < 2) { tempRow = " " + tempRow; }
            return tempRow + " Rows * " + tempCol + " Columns";
        }

        /// <summary>
        /// Callback method to change the table properties
        /// </summary>
        /// <returns></returns>
        public void TypeChanged()
        {
            // Row and column editing follows IsReadOnly, so a caller changing IsReadOnly has to
            // trigger this method again for the grid to reflect it.
            CommonSetting.SetPropertyReadOnly(this, "TableColumn", this.IsReadOnly);
            CommonSetting.SetPropertyReadOnly(this, "TableRow", this.IsReadOnly);
            // The cell data can be edited only while a sized working array exists.
            CommonSetting.SetPropertyReadOnly(this, "Table", this.iTempData == null);
        }
        /// <summary>
        /// Set/Get the table name
        /// </summary>
        [Description("Table Name"), DisplayName("Table Name"), Browsable(false)]
        [ReadOnly(true)]
        public string TableName { get; set; }
        /// <summary>
        /// Set/Get the start cell
        /// </summary>
        [Description("Begin Cell"), DisplayName("Begin Cell"), Browsable(false)]
        [ReadOnly(true)]
        public string BeginCell { get; set; }
        /// <summary>
        ///Set/Get the table column
        /// </summary>
        [Description("Number of columns,depend on table type."), DisplayName("Table Column"),
        Browsable(false), ReadOnly(true)]
        public string TableColumn
        {
            get
            {
                // 0xFFFF is shown as empty text, the same convention MyToString uses for ushort.
                if (wColumn == 0xFFFF) { return ""; }
                return wColumn.ToString();
            }
            set
            {
                // Empty text clears both dimensions together, so the table is either sized in both
                // directions or not at all.
                if (value == "")
                {
                    wColumn = 0xFFFF;
                    wRow = 0xFFFF;
                    iTempData = null;
                }
                else
                {
                    // Non-numeric or negative text makes ushort.Parse throw; this setter does not
                    // catch it.
                    wColumn = ushort.Parse(value);

                    // Zero or a count above the item limit falls back to one column.
                    if (wColumn == 0 || wColumn > wItemNums) { wColumn = 1; }
                    // Shrinks the rows so the total fits: with 175 items, 10 rows and 20 columns,
                    // 200 > 175, so the rows become 175/20 = 8; after a clear, wRow is 0xFFFF, so
                    // setting 5 columns sets the rows to 35.
                    if (wRow * wColumn > wItemNums) { wRow = (ushort)(wItemNums / wColumn); }

                    // With the example above this allocates 8×20 = 160 zeroed cells; the Table
                    // getter then fills them from iTableData.
                    if (wColumn != 0xFFFF && wRow != 0xFFFF
                        && wColumn * wRow <= wItemNums) { iTempData = new int[wColumn * wRow]; }

                    else { iTempData = null; }
                }

                // Flags the grid to reapply the read-only states through NeedRefresh.
                this.bNeedRefresh = true;
            }
        }

        /// <summary>
        ///Set/Get table Row
        /// </summary>
        [Description("Number of rows,depend on table type."), DisplayName("Table Row"),
        Browsable(false), ReadOnly(true)]
        public string TableRow
        {
            get
            {
                if (wRow == 0xFFFF) { return ""; }
                return wRow.ToString();
            }
            set
            {
                // Clearing the rows also clears the columns, mirroring TableColumn.
                if (value == "")
                {
                    wRow = 0xFFFF;
                    wColumn = 0xFFFF;
                    iTempData = null;

                }
                else
                {
                    wRow = ushort.Parse(value);

                    // Zero or a count above the item limit falls back to one row.
                    if (wRow == 0 || wRow > wItemNums) { wRow = 1; }
                    // Shrinks the columns to fit: 175 items and 30 rows give 175/30 = 5 columns.
                    if (wRow * wColumn > wItemNums) { wColumn = (ushort)(wItemNums / wRow); }

                    // After the adjustment above the product is always at most wItemNums, so this
                    // allocates the resized working array.
                    if (wColumn != 0xFFFF && wRow != 0xFFFF
                        && wColumn * wRow <= wItemNums) { iTempData = new int[wColumn * wRow]; }
                    else { iTempData = null; }
                }

                // Tells the grid that the read-only states need to be reapplied.
                this.bNeedRefresh = true;
            }
        }

        /// <summary>
        /// Set/Get the table vlaue
        /// </summary>
        // Array expandable object comverter is the data type converter
        [TypeConverter(typeof(MyArrayConvert))]
        // Special editor is used by the table data
        [Editor(typeof(Table4GasEditor), typeof(UITypeEditor))]
        [Description("Data Details\nCan improt from Excel or export to Excel."),
        DisplayName("Data"), Browsable(true), ReadOnly(false)]
        public Int32[] Table
        {
            get
            {
                
                // Every read refreshes the working array from the backing store, so the grid sees
                // the current cells in a new, zeroed array after a resize.
                if (this.iTempData != null)
                {
                    // Copies row-major cells by flat index, from 0 up to wRow*wColumn - 1.
                    for (int i = 0; i < (this.wRow * this.wColumn); i++)
                    { this.iTempData[i] = this.iTableData[i]; }
                }

                return this.iTempData;
            }
            set
            {
               
                // Keeps the caller's array as the working array itself, not a copy of it.
                this.iTempData = value;
                // The value must hold at least wRow*wColumn items; a shorter or null array throws
                // here, after iTempData has already been replaced.
                for (int i = 0; i < (this.wRow * this.wColumn); i++)
                { this.iTableData[i] = this.iTempData[i]; }

                // Marks the table so that NeedRefresh reapplies the read-only states.
                this.bNeedRefresh = true;
            }
        }

        /// <summary>
        /// Set/Get the table's items' numbers(wRow*wColumn)
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public ushort ItemNums
        {
            // Returns the limit on wRow*wColumn, 175 unless a caller sets another value.
            get
            {
                return wItemNums;
            }
            set
            {
                // Changing the limit does not re-check the current size; only a later size change
                // applies it.
                wItemNums = value;
                // Reallocates a zeroed working array only when the current size fits; otherwise
                // the previous array, or null, is kept.
                if (wColumn != 0xFFFF && wRow != 0xFFFF
                        && wColumn * wRow <= wItemNums) { iTempData = new int[wColumn * wRow]; }
            }
        }

        /// <summary>
        /// Flag need refresh
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public bool NeedRefresh
        {
            get
            {
                // Reading the flag while it is set reapplies the read-only attributes; the getter
                // does not clear it, so the caller has to set it to false.
                if (this.bNeedRefresh) { TypeChanged(); }
                return this.bNeedRefresh;
            }
            set
            {
                this.bNeedRefresh = value;
            }
        }

        /// <summary>
        /// Set/Get table IsReadOnly
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Set/Get table IsSigned
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public bool IsSigned { get; set; }
        /// <summary>
        /// Indicate Data Table can be edit or not.
        /// </summary>
        [Browsable(false), ReadOnly(true),Description("Indicate Data Table can be edit or not.")]
        public bool IsEditable { get; set; }


        /// <summary>
        /// Override the GetProperties method in MyCustomTypeDescriptor for gas compensation settings
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Puts the column and row counts before the cell data in the grid.
            string[] orderByProperty = { "TableColumn", "TableRow", "Table" };
            // The attributes filter drops the non-browsable members; with the default flags only
            // Table shows, unless the browsable attribute is changed at run time.
            return TypeDescriptor.GetProperties(this.GetType(), attributes).Sort(orderByProperty);
        }
    }

    /// <summary>
    /// Gas compensation table converters to DataGrid
    /// </summary>
    public class Table4GasConverter : ExpandableObjectConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Declares that the converter can convert values to Table4Gas, in addition to what the
            // base converter already handles.
            if (destinationType == typeof(Table4Gas))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }
        /// <summary> 
        /// convert the table
        /// </summary>
        /// <param name="context">IType context</param>
        /// <param name="culture">how to interpret</param>
        /// <param name="value">object to convert</param>
        /// <param name="destinationType">convert to what type</param>
        /// <returns>converted object</returns>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // The grid asks for a string to fill the collapsed table row, and gets the row and
            // column summary.
            if (destinationType == typeof(string) && value is Table4Gas)
            {
                Table4Gas t4g = (Table4Gas)value;
                // The text comes from Display, for example " 8 Rows * 20 Columns".
                return t4g.Display();
            }
            // Other conversions fall back to ExpandableObjectConverter, which lets the grid expand
            // the table's own properties.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    #endregion


}
