using Xamarin.Forms;

namespace ObroTia
{
    /// <summary>
    /// 无边框的日期选择（SettingPersonalInfoCrop 的生日）。
    /// The borderless look came from a platform renderer; here it is a plain DatePicker.
    /// </summary>
    public class DalneBexDatePicker : DatePicker
    {
    }
}
