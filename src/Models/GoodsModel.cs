using Xamarin.Forms;


namespace ObroTia.Models
{
    public class GoodsModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string GoodsID
        {
            get;
            set;
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string GoodsName
        {
            get;
            set;
        }

        /// <summary>
        /// 图片
        /// </summary>
        public string GoodsPic
        {
            get;
            set;
        }

        /// <summary>
        /// 跳转URL
        /// </summary>
        public string H5Url
        {
            // The target page opened when the item is tapped.
            get;
            set;
        }

        /// <summary>
        /// 是否推荐
        /// </summary>
        public bool IsRecommend
        {
            get;
            set;
        }

        /// <summary>
        /// 显示先后顺序，1, 2, 3, 4...
        /// </summary>
        public int SN
        {
            // Sort ascending by this value, starting from 1.
            get;
            set;
        }

    }
}
