namespace ObroTia.Models
{
    /// <summary>
    /// 类名：GroupMembersModel
    /// 描述：群组成员实体类
    /// 日期：6/22/2019
    /// </summary>
    public class GroupMemberModel
    {
        /// <summary>
        /// 群组中某个成员
        /// 成员账户
        /// </summary>
        public string Member_Account
        {
            get; set;
        }
        /// <summary>
        /// 角色：Admin表示群组管理员、Ordinary表示群组的普通成员
        /// </summary>
        public string Role
        {
            get; set;
        }
        /// <summary>
        /// 入群时间
        /// </summary>
        public string JoinTime
        {
            get; set;
        }
        /// <summary>
        /// 用户发送的最后一条消息的程序定义的序列号
        /// </summary>
        public string MsgSeq
        {
            // Held as a string, so ordering by it compares text rather than numbers.
            get; set;
        }
        /// <summary>
        /// 消息标记。可取值：AVIMMsgFlagShutUpALL（用户被禁言）、AVIMMsgFlagDelete（用户被踢出群组）
        /// </summary>
        public string MsgFlag
        {
            // Expected to be AVIMMsgFlagShutUpALL or AVIMMsgFlagDelete.
            get; set;
        }
        /// <summary>
        /// 用户发送的最后一条消息的Unix时间戳
        /// </summary>
        public string LastSendMsgTime
        {
            get; set;
        }
        /// <summary>
        /// 禁言到期时间，此字段为0表示未被禁言，非0表示用户禁言到期时间（Unix时间戳）
        /// </summary>
        public string ShutUpUntil
        {
            // The string "0" means not muted; any other value is a Unix timestamp, so parse it
            // before comparing.
            get; set;
        }

        /// <summary>
        /// 群头像
        /// </summary>
        public string AvatarUrl
        {
            get; set;
        }

        /// <summary>
        /// 群组某个成员自定义信息，要求是JSON格式的nameplace
        /// </summary>
        public string AppMemberDefinedData
        {
            get; set;
        }

    }//end class GroupMembersModel
}
