namespace ObroTia.Global
{
    /// <summary>
    /// String values exchanged with the server for MsgType and MsgMatter; changing a value breaks
    /// matching against messages that are already stored.
    /// </summary>
    public static class MsgMatter
    {
        /// <summary>
        /// GroupKick
        /// </summary>
        public const string GroupKick = "GroupKick";

        /// <summary>
        /// GroupDisagree
        /// </summary>
        public const string GroupDisagree = "GroupDisagree";

        /// <summary>
        /// GroupAgree
        /// </summary>
        public const string GroupAgree = "GroupAgree";

        /// <summary>
        /// GroupAdd
        /// </summary>
        public const string GroupAdd = "GroupAdd";

        /// <summary>
        /// FriendDisagree
        /// </summary>
        public const string FriendDisagree = "FriendDisagree";

        /// <summary>
        /// FriendAgree
        /// </summary>
        public const string FriendAgree = "FriendAgree";

        /// <summary>
        /// FriendAdd
        /// </summary>
        public const string FriendAdd = "FriendAdd";

        /// <summary>
        /// LikeIt
        /// </summary>
        public const string LikeIt = "LikeIt";

        /// <summary>
        /// Remark
        /// </summary>
        public const string Remark = "Remark";

        /// <summary>
        /// ChatGroup
        /// </summary>
        public const string ChatGroup = "ChatGroup";

        /// <summary>
        /// ChatC2C
        /// </summary>
        public const string ChatC2C = "ChatC2C";
    }
}
