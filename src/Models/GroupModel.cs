namespace ObroTia.Models
{
    /// <summary>
    ///    类名：ChatGroup
    ///    描述：群组实体类
    ///    日期：2019/06/15
    /// </summary>        
    public class GroupModel
    {
        /// <summary>
        /// 本数据ID
        /// </summary>
        public string ID
        {
            get; set;
        }

        /// <summary>
        /// 环信群组ID
        /// </summary>
        public string ChatGroupID
        {
            get; set;
        }

        /// <summary>
        /// The ID of the owner in the app, as opposed to OwnerAccount, which is the owner's IM
        /// account.
        /// </summary>
        public string OwnerUserID
        {
            get; set;
        }

        public string AddedTime
        {
            get; set;
        }

        /// <summary>
        /// 群主的IM账号
        /// </summary>
        public string OwnerAccount
        {
            get; set;
        }

        /// <summary>
        /// 群组类型
        /// </summary>
        public string GroupType
        {
            get; set;
        }

        /// <summary>
        /// 环信群组ID
        /// </summary>
        public string TIMGroupID
        {
            // Shares the same description as ChatGroupID; which of the two the server fills in
            // can't be seen from this model.
            get; set;
        }

        /// <summary>
        /// 群名
        /// </summary>
        public string GroupName
        {
            get; set;
        }

        /// <summary>
        /// 简介
        /// </summary>
        public string Introduction
        {
            get; set;
        }

        /// <summary>
        /// 公告
        /// </summary>
        public string Notification
        {
            get; set;
        }

        /// <summary>
        /// 群头像
        /// </summary>
        public string FaceUrl
        {
            get; set;
        }

        /// <summary>
        /// 最大成员数
        /// </summary>
        public int MaxMemberCount
        {
            get; set;
        }

        /// <summary>
        /// 入群选项：ANY：允许任何人加群、NEED_PERMISSION：需要申请入离群、DISABLE：不允许任何人入群
        /// </summary>
        public string ApplyJoinOption
        {
            // One of the strings ANY, NEED_PERMISSION or DISABLE.
            get; set;
        }

        /// <summary>
        /// 是否已经加群
        /// </summary>
        public bool Joined
        {
            // Set relative to the current user, not a property of the group itself.
            get; set;
        }

    }//end class ChatGroup
}
