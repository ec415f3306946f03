using LeoJHarris.FormsPlugin.Abstractions;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObroTia.Models
{
    public class MomentsModel
    {
        /// <summary>
        /// 本条数据ID
        /// </summary>
        public string ID
        {
            get;
            set;
        }


        /// <summary>
        /// 本条记录ID
        /// </summary>
        public string MomentsID
        {
            get;
            set;
        }

        /// <summary>
        /// 文本内容
        /// </summary>
        public string MomentsText
        {
            get;
            set;
        }

        /// <summary>
        /// 图片，分号分割格式
        /// </summary>
        public string MomentsPics
        {
            // Semicolon-separated list of picture URLs; MomentsPic1 to MomentsPic3 and ImagesList
            // hold the same pictures in other forms and must be kept in step with it.
            get; set;
        }

        /// <summary>
        /// 图片
        /// </summary>
        public string MomentsPic1
        {
            get; set;
        }

        /// <summary>
        /// 图片
        /// </summary>
        public string MomentsPic2
        {
            get; set;
        }

        /// <summary>
        /// 图片
        /// </summary>
        public string MomentsPic3
        {
            get; set;
        }

        /// <summary>
        /// 点赞IMEI，分号分割格式
        /// </summary>
        public string WhoLikeIt
        {
            // Semicolon-separated IMEIs, so finding a liker means splitting the string rather than
            // searching for a substring.
            get;
            set;
        }

        /// <summary>
        /// 发布位置
        /// </summary>
        public string CurrentGeoPos
        {
            get;
            set;
        }

        /// <summary>
        /// 用户头像
        /// </summary>
        public string AvatarUrl
        {
            get;
            set;
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID
        {
            get;
            set;
        }

        /// <summary>
        /// 用户手机号
        /// </summary>
        public string PhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 用户登录名
        /// </summary>
        public string LoginName
        {
            get;
            set;
        }

        /// <summary>
        /// 用户昵称
        /// </summary>
        public string NickName
        {
            get;
            set;
        }

        /// <summary>
        /// 添加月份
        /// </summary>
        public string AddedMonth
        {
            get;
            set;
        }

        /// <summary>
        /// 添加日
        /// </summary>
        public string AddedDay
        {
            get;
            set;
        }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string AddedTime
        {
            get;
            set;
        }

        /// <summary>
        /// 评论数
        /// </summary>
        public string RemarkCount
        {
            // The count is held as text, so callers must parse it before doing arithmetic.
            get;
            set;
        }

        /// <summary>
        /// 点赞数
        /// </summary>
        public string LikeItCount
        {
            get;
            set;
        }

        /// <summary>
        /// 是否已经点过赞(数据库中没有该字段）
        /// </summary>
        public bool LikeItAlready
        {
            // Computed on the client per viewer, since the comment says the database has no such
            // field; keep LikeItUnAlready set to its opposite so bindings stay consistent.
            get;
            set;
        }

        /// <summary>
        /// 是否还没有点过赞
        /// </summary>
        public bool LikeItUnAlready
        {
            // Kept as a separate property so views can bind to the inverse state without a
            // converter; it must always be the negation of LikeItAlready.
            get;
            set;
        }

        /// <summary>
        /// 最多9张图片
        /// </summary>
        public ObservableCollection<PicModel> ImagesList
        {
            // Up to nine pictures; it may be null until a caller fills it.
            get;
            set;
        }

    }//end class MomentsModel
}
