using Xamarin.Forms;

namespace ObroTia.Models
{
    /// <summary>
    /// title and pic path
    /// </summary>
    public class PicModel
    {
        /// <summary>
        /// 标题
        /// </summary>
        public string Titile
        {
            // The property name is spelled Titile; renaming it would break bindings and JSON that
            // use that name.
            get;
            set;
        }

        /// <summary>
        /// 地址
        /// </summary>
        public string PicUrl
        {
            get;
            set;
        }
    }
}
