using Xamarin.Forms;

namespace ObroTia
{
    /// <summary>
    /// 无边框的多行输入框（AddPet、SettingPersonalInfoCrop、UserFeedback、AddMoments）。
    /// The borderless look came from a platform renderer; here it is a plain Editor.
    /// </summary>
    public class DalneBexEditor : Editor
    {
    }
}
