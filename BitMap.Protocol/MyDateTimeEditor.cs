using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace BitMap.Protocol
{
    /// <summary>
    /// Drop-down calendar for the dates of the setting page, which are texts in YYYYMMDD form.
    /// </summary>
    public class MyDateTimeEditor : UITypeEditor
    {
        /// <summary>
        /// Date format of the sensor record
        /// </summary>
        private const string DateFormat = "yyyyMMdd";

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        /// <summary>
        /// Shows a calendar under the row and returns the chosen date as YYYYMMDD text
        /// </summary>
        /// <param name="context">IType context</param>
        /// <param name="provider">gives the editor service of the grid</param>
        /// <param name="value">the date text</param>
        /// <returns>the chosen date text; the value itself when there is no editor service</returns>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService edSvc = provider == null ? null :
                (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (edSvc == null)
                return value;

            // A text that is no date opens the calendar on today.
            DateTime date;
            if (!DateTime.TryParseExact(Convert.ToString(value), DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                date = DateTime.Today;
            }

            using (MonthCalendar calendar = new MonthCalendar())
            {
                calendar.MaxSelectionCount = 1;
                calendar.SetDate(date);
                calendar.DateSelected += delegate { edSvc.CloseDropDown(); };
                edSvc.DropDownControl(calendar);
                return calendar.SelectionStart.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }
    }
}
