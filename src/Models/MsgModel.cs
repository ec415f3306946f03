using System;

namespace ObroTia.Models
{
    public class MsgModel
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
        /// 消息ID
        /// 如果是友好消息，则是发起者设备IMEI+ToDeviceIMEI
        /// 如果是点赞，则是动态ID+设备IMEI
        /// 如果是评论，则是动态ID+设备IMEI+时间
        /// 如果是群组消息，则是系统自动生产的
        /// </summary>
        public string MsgID
        {
            // How the ID is built depends on MsgType, so parsing it or checking it for duplicates
            // only makes sense together with the type.
            get;
            set;
        }

        /// <summary>
        /// 手机号
        /// </summary>
        public string PhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 对方手机号
        /// </summary>
        public string OtherPhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string MsgContent
        {
            get;
            set;
        }
        

        /// <summary>
        /// 消息类型：群组消息 ChatGroup、点赞 LikeIt、评论 Remark、好友请求 ChatC2C 客户端聊天 ChatC2D 设备点滴 Moments
        /// </summary>
        public string MsgType
        {
            // Compare this against the constants in MsgMatter; the values are plain strings and
            // are case-sensitive.
            get;
            set;
        }

        /// <summary>
        /// 事项：如果MsgType是ChatGroup，则MsgMatter有可能GroupAdd, GroupAgree, GroupDisagree, GroupKick
        /// 如果MsgType是ChatC2C，则MsgMatter有可能FriendAdd, FriendAgree, FriendDisagree
        /// </summary>
        public string MsgMatter
        {
            // Only meaningful for ChatGroup and ChatC2C messages, and left empty otherwise.
            get;
            set;
        }

        /// <summary>
        /// 发起消息者
        /// </summary>
        public string FromAccount
        {
            get;
            set;
        }

        /// <summary>
        /// 目的设备ID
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
        /// 添加时间（string公用）
        /// </summary>
        public string AddedTimeString
        {
            // Holds the same moment as AddedTime in text form; nothing in this class keeps the two
            // in sync.
            get;
            set;
        }

        /// <summary>
        /// 添加时间（datetime公用）
        /// </summary>
        public DateTime AddedTime
        {
            get;
            set;
        }

        /// <summary>
        /// 好友头像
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
        /// 好友登录账号（标识用，可以是手机号、邮箱等）
        /// </summary>
        public string LoginName
        {
            get;
            set;
        }

        /// <summary>
        /// 是否已读
        /// </summary>
        public bool IsRead
        {
            get;
            set;
        }

        /// <summary>
        /// 未读数量
        /// </summary>
        public string UnReadCount
        {
            // The count is held as text, so parse it before comparing or adding.
            get;
            set;
        }

        /// <summary>
        /// 有新消息
        /// </summary>
        public bool HaveNewMsg
        {
            get;
            set;
        }

        /// <summary>
        /// 消息来自当前手机用户
        /// </summary>
        public bool IsFromAccount
        {
            // This value is relative to the phone's current user, so it has to be recomputed after
            // switching accounts.
            get;
            set;
        }

        /// <summary>
        /// 消息发往当前手机用户
        /// </summary>
        public bool IsToAccount
        {
            get;
            set;
        }

    }
}
