namespace ObroTia.Models
{
    /// <summary>
    /// A friend entry; FriendID is the IM account, and FriendLoginName is only used for
    /// identification.
    /// </summary>
    public class FriendModel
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
        /// 好友IM账号
        /// </summary>
        public string FriendID
        {
            get;
            set;
        }

        /// <summary>
        /// 好友昵称
        /// </summary>
        public string FriendNickName
        {
            get;
            set;
        }

        /// <summary>
        /// 好友登录账号（标识用，可以是手机号、邮箱等）
        /// </summary>
        public string FriendLoginName
        {
            get; set;
        }

        /// <summary>
        /// 好友头像
        /// </summary>
        public string AvatarUrl
        {
            get; set;   
        }
    }
}
