namespace ObroTia.Models
{
    public class RemarkModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// 被评论ID
        /// </summary>
        public string MsgID
        {
            // Holds the ID of the item being commented on, not an ID of this comment.
            get;
            set;
        }

        /// <summary>
        /// 当前用户手机号
        /// </summary>
        public string PhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 评论内容
        /// </summary>
        public string MsgContent
        {
            get;
            set;
        }

        /// <summary>
        /// 评论类型 ChatGroup, LikeIt, Remark
        /// </summary>
        public string MsgType
        {
            // Takes the same string values as the constants in MsgMatter.
            get;
            set;
        }

        /// <summary>
        /// 事项
        /// </summary>
        public string MsgMatter
        {
            get;
            set;
        }

        /// <summary>
        /// 评论者
        /// </summary>
        public string FromAccount
        {
            get;
            set;
        }

        /// <summary>
        /// 目的对象
        /// </summary>
        public string ToAccount
        {
            get;
            set;
        }

        /// <summary>
        /// 动态ID
        /// </summary>
        public string MomentsID
        {
            get;
            set;
        }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string AddedTime
        {
            // Stored as text, so sorting by it compares strings rather than times.
            get;
            set;
        }

        /// <summary>
        /// 头像
        /// </summary>
        public string AvatarUrl
        {
            get;
            set;
        }

        /// <summary>
        /// 昵称
        /// </summary>
        public string NickName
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
    }//end class RemarkModel
}
