namespace ObroTia.Models
{
    public class PetModel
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
        /// 宠物ID
        /// </summary>
        public string PetID
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物名称
        /// </summary>
        public string PetName
        {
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
        /// 是否被选中，默认为false
        /// </summary>
        public bool Active
        {
            // NotActive is a separate flag and must be set to the inverse of this value by the
            // caller.
            get;
            set;
        }

        /// <summary>
        /// 没有选中
        /// </summary>
        public bool NotActive
        {
            get;
            set;
        }


        /// <summary>
        /// 是否有连接设备
        /// </summary>
        public bool HaveDevice
        {
            // Only a display flag; nothing here links it to a bound device.
            get;
            set;
        }
    }
}
