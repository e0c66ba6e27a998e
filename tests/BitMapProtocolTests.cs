/*
 * Exercises the sensor-record side of the protocol library with no device attached. Record builds
 * a 78-byte binary record, Decode passes it through LarkMain.Serialize, and the tests check the
 * decoded values and the property-grid metadata. Further tests cover the text converters, the
 * stream and property helpers, the gas-table sizing and the table and date editors. The editor
 * tests pass a Context object that acts as both the grid's descriptor context and its editor
 * service: its ShowDialog returns Cancel and its DropDownControl only sets a date. One test
 * switches the thread culture and restores it before returning, so number formatting in the other
 * tests is unaffected.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using BitMap.Protocol;
using BlueCAL1S.Protocol;
using Xunit;

namespace Protocol.Tests
{
    public class BitMapProtocolTests
    {
        /// <summary>
        /// A 78-byte record: fields in record order, numbers big-endian, text ASCII padded with NULs
        /// </summary>
        internal static byte[] Record(int sensorType, string serialNumber)
        {
            MemoryStream ms = new MemoryStream();
            Action<long, int> number = (value, size) =>
            {
                // Writes the low size bytes of value, most significant first; for 70000 in 4 bytes
                // that is 00 01 11 70, and bits above the field width are dropped silently.
                for (int i = size - 1; i >= 0; i--) ms.WriteByte((byte)(value >> (8 * i)));
            };
            Action<string, int> text = (value, size) =>
            {
                byte[] field = new byte[size];
                // The field array starts as zeros, so a shorter text ends NUL padded; a text
                // longer than size makes GetBytes throw because the array has no room for it.
                Encoding.ASCII.GetBytes(value, 0, value.Length, field, 0);
                ms.Write(field, 0, size);
            };
            // The widths 2+2+4+10+12+8+8+2+6 plus six 4-byte numbers add up to 78, the length the
            // first test checks; the second number is the sensor code, which the test expects to
            // read back as Infrared for code 1.
            number(2, 2); number(sensorType, 2); number(2, 4); text("CO2", 10); text(serialNumber, 12);
            text("20260301", 8); text("20290301", 8); number(2, 2); text("%VOL", 6);
            number(5, 4); number(2, 4); number(1, 4); number(3, 4); number(70000, 4); number(4, 4);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the record back through the library's own Serialize with FileAccess.Read, which
        /// fills the properties the tests assert on.
        /// </summary>
        private static LarkMain Decode(byte[] record)
        {
            LarkMain lark = new LarkMain(false);
            lark.Serialize(new MemoryStream(record), FileAccess.Read);
            return lark;
        }

        [Fact]
        public void SerializeDecodesEveryFieldOfTheRecord()
        {
            byte[] record = Record(1, "210100022603");
            Assert.Equal(78, record.Length);
            LarkMain lark = Decode(record);

            Assert.Equal('B', lark.MapVersion);
            Assert.Equal("Infrared", lark.SensorType);
            Assert.Equal("CO2", lark.SensorSubType);
            Assert.Equal("210100022603", lark.SensorSN);
            Assert.Equal("20260301", lark.ProduceDate);
            Assert.Equal("20290301", lark.WarrantyDate);
            Assert.Equal("%VOL", lark.UnitCode);
            // The six trailing 4-byte numbers come back unsigned and in record order; 70000 shows
            // that all four bytes are read, not just the low two.
            Assert.Equal(new uint[] { 5, 2, 1, 3, 70000, 4 }, new uint[] { lark.Range1, lark.Range2,
                lark.AlarmLimit1, lark.AlarmLimit2, lark.DriftLimit, lark.MinCalibrationValue });

            // A sensor code that the tables lack shows as an empty text.
            Assert.Equal("", Decode(Record(0x0100, "X")).SensorType);
        }

        [Fact]
        public void SettingPageListsRowsInTheOrderOfTheOverrides()
        {
            LarkMain lark = Decode(Record(1, "S1"));
            // Only browsable properties are listed, so the expected order is the order the grid
            // shows; adding or reordering a visible property in LarkMain changes this list.
            PropertyDescriptorCollection rows = TypeDescriptor.GetProperties(lark, new Attribute[] { BrowsableAttribute.Yes });
            Assert.Equal(new[] { "MapVersion", "SensorType", "SensorSubType", "SensorSN", "ProduceDate", "WarrantyDate",
                "UnitCode", "Range1", "Range2", "AlarmLimit1", "AlarmLimit2", "DriftLimit", "MinCalibrationValue" },
                rows.Cast<PropertyDescriptor>().Select(pd => pd.Name));
            // The category text carries a leading space, unlike the first entry of VisibleCategory
            // checked in PropertyHelpersFindPropertiesAndCategories.
            Assert.All(rows.Cast<PropertyDescriptor>(), pd => Assert.True(pd.IsReadOnly && pd.Category == " Basic Info"));
            Assert.Equal("Serial Number", rows["SensorSN"].DisplayName);
            Assert.IsType<SensorIDConverter>(rows["SensorType"].Converter);
            Assert.IsType<SensorSubIDConverter>(rows["SensorSubType"].Converter);
            Assert.IsType<UnitCodeConverter>(rows["UnitCode"].Converter);
            Assert.IsType<MyDateTimeEditor>(rows["WarrantyDate"].GetEditor(typeof(UITypeEditor)));

            Table4Gas table = new Table4Gas();
            // Without a filter the first three descriptors are the sizing properties; with the
            // Browsable filter below only Data remains, so Single fails if another property
            // becomes visible.
            Assert.Equal(new[] { "TableColumn", "TableRow", "Table" },
                TypeDescriptor.GetProperties(table).Cast<PropertyDescriptor>().Take(3).Select(pd => pd.Name));
            PropertyDescriptor data = TypeDescriptor.GetProperties(table, new Attribute[] { BrowsableAttribute.Yes }).Cast<PropertyDescriptor>().Single();
            Assert.Equal("Data", data.DisplayName);
            Assert.False(data.IsReadOnly);
            Assert.IsType<MyArrayConvert>(data.Converter);
            Assert.IsType<Table4GasEditor>(data.GetEditor(typeof(UITypeEditor)));
            // The class-level converter, which produces the summary text checked in
            // GasTableSizesWithinItsCellLimit.
            Assert.IsType<Table4GasConverter>(TypeDescriptor.GetConverter(table));
        }

        [Fact]
        public void ValuesAndTextsConvertBothWays()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture fixes the decimal separator to a period, so the expected texts
            // hold on any machine; the finally block restores the caller's culture even when an
            // assertion fails.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("25.0", CommonSetting.TempToString(1250));
                // 0xFFFF is the unset temperature in both directions: it prints as an empty text,
                // and an empty text parses back to it.
                Assert.Equal("", CommonSetting.TempToString(0xFFFF));
                Assert.Equal(1250, CommonSetting.StringToTemp("25.0"));
                Assert.Equal(0xFFFF, CommonSetting.StringToTemp(""));
                Assert.Equal("1.5", CommonSetting.MyToString(1.5f));
                Assert.Equal(1.5f, CommonSetting.ToFloat("1.5"));
                // Empty or unparsable text is the unset marker.
                Assert.Equal("", CommonSetting.MyToString(CommonSetting.ToFloat("")));
                Assert.Equal(float.NaN, CommonSetting.ToFloat("abc"));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            // NUL and space bytes at either end are trimmed, leaving only the text in between.
            Assert.Equal("AB", CommonSetting.BytesToString(new byte[] { 0, (byte)'A', (byte)'B', (byte)' ', 0 }));
            // The all-ones value of each type is the unset marker.
            Assert.Equal("", CommonSetting.MyToString((byte)0xFF));
            Assert.Equal("", CommonSetting.MyToString((ushort)0xFFFF));
            Assert.Equal("7", CommonSetting.MyToString((uint)7));
            Assert.Equal("", CommonSetting.MyToString(float.NaN));
            // A string argument also comes back as an empty text, not as itself.
            Assert.Equal("", CommonSetting.MyToString("text"));
            Assert.Equal(0xFF, CommonSetting.ToByte(""));
            Assert.Equal(12, CommonSetting.ToUshort("12"));
            Assert.Equal(0xFFFFFFFF, CommonSetting.ToUint(""));
            // Text that parses but does not fit a byte is not turned into the unset marker; it
            // throws OverflowException.
            Assert.Throws<OverflowException>(() => CommonSetting.ToByte("300"));

            // Only 0 to 3 have a text; anything else is the unset marker.
            Assert.Equal("2", DivideFactorConverter.ConvertTo((byte)2));
            Assert.Equal("", DivideFactorConverter.ConvertTo((byte)4));
            Assert.Equal(3, DivideFactorConverter.ConvertTo("3"));
            // 9 lies outside 0 to 3, so DecimalPointConverter gives the unset byte 0xFF.
            Assert.Equal(0xFF, DecimalPointConverter.ConvertTo("9"));
            Assert.Equal("1", DecimalPointConverter.ConvertTo((byte)1));
        }

        [Fact]
        public void StreamHelpersAreLittleEndian()
        {
            LarkMain lark = new LarkMain(false);
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // Both helpers write the least significant byte first: 1 becomes 01 00 00 00, and -1
            // as a 16-bit value becomes FF FF.
            lark.WriteUInt32(bw, 1);
            lark.WriteInt16(bw, -1);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0xFF, 0xFF }, ms.ToArray());

            // Rewinds the same stream so the reader starts at the first written byte.
            ms.Position = 0;
            BinaryReader br = new BinaryReader(ms);
            Assert.Equal(1u, lark.ReadUInt32(br));
            Assert.Equal(-1, lark.ReadInt16(br));
        }

        [Fact]
        public void PropertyHelpersFindPropertiesAndCategories()
        {
            LarkMain lark = Decode(Record(1, "S1"));
            // GetPropertyName searches by display name rather than property name, and returns null
            // when nothing matches.
            Assert.Equal("SensorSN", CommonSetting.GetPropertyName(lark, "Serial Number"));
            Assert.Null(CommonSetting.GetPropertyName(lark, "No Such Row"));
            Assert.Equal("Range1", CommonSetting.GetPropertyDescriptor(lark, "Range1").Name);
            Assert.Null(CommonSetting.GetPropertyDescriptor(lark, "NoSuchProperty"));

            string[] categories = lark.VisibleCategory;
            // VisibleCategory has six entries; the test pins the first and third names and expects
            // the sixth to be null.
            Assert.Equal(6, categories.Length);
            Assert.Equal("Basic Info", categories[0]);
            Assert.Equal("Default Sensor Value", categories[2]);
            Assert.Null(categories[5]);

            lark.NeedRefresh = true;
            Assert.True(lark.NeedRefresh);

            // None of these may fail or stop at a message box, whatever the framework lets them do.
            lark.SetReadOnly("Range1");
            CommonSetting.SetReadOnly(new DataBitmap(), true);
            CommonSetting.SetPropertyVisibility(lark, "Range2", true);
            CommonSetting.SetPropertyReadOnly(lark, "NoSuchProperty", true);
            CommonSetting.SetColumnWidth(new PropertyGrid(), 120);
            CommonSetting.SetColumnWidth(lark, 120);
            // After all the calls above, the browsable row count is still 13.
            Assert.Equal(13, TypeDescriptor.GetProperties(lark, new Attribute[] { BrowsableAttribute.Yes }).Count);
        }

        [Fact]
        public void DropdownsListTheTables()
        {
            // Both sensor-type converters list the dictionary values in ascending key order;
            // SensorSubIDConverter lists the first text of each value array, and UnitCodeConverter
            // lists ReadingUnitDict in the dictionary's own order.
            Assert.Equal(TypeHelper.SensorTypeDict.OrderBy(p => p.Key).Select(p => p.Value),
                new SensorNameConverter().GetStandardValues(null).Cast<string>());
            Assert.Equal(TypeHelper.SensorTypeDict.OrderBy(p => p.Key).Select(p => p.Value),
                new SensorIDConverter().GetStandardValues(null).Cast<string>());
            Assert.Equal(TypeHelper.SensorSubIdDict.OrderBy(p => p.Key).Select(p => p.Value[0]),
                new SensorSubIDConverter().GetStandardValues(null).Cast<string>());
            Assert.Equal(TypeHelper.ReadingUnitDict.Values, new UnitCodeConverter().GetStandardValues(null).Cast<string>());
            Assert.Contains("%LEL", TypeHelper.ReadingUnitDict.Values);
            // Exclusive standard values mean the grid offers only the listed units and accepts no
            // free text.
            Assert.True(new UnitCodeConverter().GetStandardValuesExclusive(null));

            string[] digits = { "0", "1", "2", "3" };
            Assert.Equal(digits, new DivideFactorConverter().GetStandardValues(null).Cast<string>());
            Assert.Equal(digits, new DecimalPointConverter().GetStandardValues(null).Cast<string>());
        }

        [Fact]
        public void GasTableSizesWithinItsCellLimit()
        {
            Table4Gas table = new Table4Gas();
            table.TableRow = "20";
            table.TableColumn = "10";
            // 10 columns leave room for 175 / 10 = 17 rows.
            Assert.Equal("17", table.TableRow);
            // 17 rows times 10 columns gives 170 cells, and any resize sets NeedRefresh.
            Assert.Equal(170, table.Table.Length);
            Assert.True(table.NeedRefresh);

            // With 10 columns, 200 rows is over the limit, and the test expects the row count to
            // fall back to 1 rather than to 17.
            table.TableRow = "200";
            Assert.Equal("1", table.TableRow);
            // A column count of zero is raised to 1.
            table.TableColumn = "0";
            Assert.Equal("1", table.TableColumn);

            table.TableRow = "3";
            table.TableColumn = "4";
            table.Table = Enumerable.Range(1, 12).ToArray();
            Assert.Equal(Enumerable.Range(1, 12), table.Table);
            // The row and column counts are each right-aligned in two characters.
            Assert.Equal(" 3 Rows *  4 Columns", new Table4GasConverter().ConvertTo(table, typeof(string)));

            // ItemNums replaces the cell limit: 10 cells over 4 columns leave 10 / 4 = 2 rows, so
            // Table holds 2 * 4 = 8 cells.
            table.ItemNums = 10;
            table.TableColumn = "4";
            Assert.Equal("2", table.TableRow);
            Assert.Equal(8, table.Table.Length);
            // An empty column count clears the row count and drops the Table array.
            table.TableColumn = "";
            Assert.Equal("", table.TableRow);
            Assert.Null(table.Table);
        }

        [Fact]
        public void TableEditorExportsAndImportsTabSeparatedRows()
        {
            // The values fill the 2 by 3 grid row by row, and CopyText ends every row, the last
            // one included, with CR LF.
            DataGridView grid = Table4GasEditor.CreateGrid(2, 3, new[] { 1, 2, 3, 4, 5, 6 });
            Assert.Equal("1\t2\t3\r\n4\t5\t6\r\n", Table4GasEditor.CopyText(grid));

            // Text past the grid's edge and text that is no whole number are passed over.
            Table4GasEditor.PasteText(grid, "7\t8\r\n9\tx\t10\t11\r\n12\r\n");
            // The first pasted line sets 7 and 8 and leaves 3. The second sets 9, skips x so 5
            // stays, sets 10 and drops 11 past the last column. The third line, 12, falls below
            // the last row.
            Assert.Equal(new[] { 7, 8, 3, 9, 5, 10 }, Table4GasEditor.ReadCells(grid));

            // A table with no size opens no dialog.
            Assert.Null(new Table4GasEditor().EditValue(new Context(new Table4Gas()), null, null));
        }

        [Fact]
        public void DateEditorReturnsTheChosenDate()
        {
            MyDateTimeEditor editor = new MyDateTimeEditor();
            // The date editor asks for a drop-down rather than a modal dialog.
            Assert.Equal(UITypeEditorEditStyle.DropDown, editor.GetEditStyle(null));
            // Without a context the value comes back untouched.
            Assert.Equal("20260115", editor.EditValue(null, null, "20260115"));

            Context context = new Context(null);
            // With Choose null, Context sets no date, so a valid yyyyMMdd text is returned as it
            // was, while a text that is not a date gives today's date in the same format.
            Assert.Equal("20260115", editor.EditValue(context, context, "20260115"));
            Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), editor.EditValue(context, context, "no date"));
            // With Choose set, DropDownControl puts that date on the calendar, and the editor
            // returns it as yyyyMMdd.
            context.Choose = new DateTime(2027, 2, 3);
            Assert.Equal("20270203", editor.EditValue(context, context, "20260115"));
        }

        /// <summary>
        /// What the property grid hands an editor: the row's object and its editor service
        /// </summary>
        private class Context : ITypeDescriptorContext, IWindowsFormsEditorService
        {
            /// <summary>
            /// instance is reported to editors as the row's object through Instance.
            /// </summary>
            public Context(object instance) { Instance = instance; }
            /// <summary>
            /// The date DropDownControl sets on the calendar; null leaves the calendar as the
            /// editor built it.
            /// </summary>
            public DateTime? Choose;
            public object Instance { get; private set; }
            public IContainer Container { get { return null; } }
            public PropertyDescriptor PropertyDescriptor { get { return null; } }
            public void OnComponentChanged() { }
            public bool OnComponentChanging() { return true; }
            /// <summary>
            /// Editors that ask the context for IWindowsFormsEditorService get this same object
            /// back; any other service type gives null.
            /// </summary>
            public object GetService(Type serviceType) { return serviceType == typeof(IWindowsFormsEditorService) ? this : null; }
            public void CloseDropDown() { }
            public void DropDownControl(Control control)
            {
                // The cast expects the date editor to hand over a MonthCalendar; with Choose unset
                // the control is left untouched.
                if (Choose.HasValue) ((MonthCalendar)control).SetDate(Choose.Value);
            }
            /// <summary>
            /// Every dialog is reported as cancelled.
            /// </summary>
            public DialogResult ShowDialog(Form dialog) { return DialogResult.Cancel; }
        }
    }
}
